/*
 * Builds the main docked panel: it resolves its view models and services from the service
 * container and lays out three rows, which are the top bar, a tab bar and a content container. The
 * Agent and Commands views are each built once, and ActivateTab swaps them in and out of the
 * container. The Timeline button does not switch tabs; it opens a separate Rhino panel, and it is
 * placed in the tab bar only when the feature policy allows it. Login-required events from both
 * the agent and command view models are forwarded to the top bar view model. The constructor ends
 * by starting auto-login without awaiting it.
 */
using System;

using Eto.Drawing;
using Eto.Forms;

using global::Rhino.UI;

using Microsoft.Extensions.DependencyInjection;

using Almetec.Core.DI;
using Almetec.Core.Services;
using Almetec.Core.Services.Timeline;
using Almetec.Core.ViewModels;
using Almetec.Rhino.Services;
using Almetec.Rhino.UI.Agent;
using Almetec.Rhino.UI.Command;
using Almetec.Rhino.UI.TopBar;
using Almetec.Rhino.UI.Timeline;

namespace Almetec.Rhino.UI;

/// <summary>
/// Main panel with tabbed navigation between Agent and Commands views.
/// </summary>
[System.Runtime.InteropServices.Guid("A1B2C3D4-E5F6-7890-ABCD-EF1234567890")]
public class MainPanel : Panel
{
    // Tab header buttons
    private readonly Button _agentTabButton;
    /// <summary>
    /// The Timeline button is always created and given a click handler, even when the policy keeps
    /// it out of the tab bar.
    /// </summary>
    private readonly Button _commandsTabButton;
    private readonly Button _timelineTabButton;

    // Container that holds the current tab content
    private readonly Panel _tabContentContainer;

    // Tab content views (created once, reused on tab switch)
    private readonly Panel _agentView;
    /// <summary>
    /// Hidden views are kept alive, so switching back shows the same instance with its state
    /// intact.
    /// </summary>
    private readonly Panel _commandView;

    private readonly AgentViewModel _agentVm;
    private readonly CommandViewModel _commandVm;
    private readonly TopBarViewModel _topBarVm;
    private readonly Panel _topBar;

    /// <summary>
    /// The default value is Agent, the first enum member. This matches the container's initial
    /// content, so the first style pass highlights the Agent button.
    /// </summary>
    private MainPanelTab _activeTab;

    /// <summary>
    /// Builds a new Guid with the same value as the class's Guid attribute on every access.
    /// </summary>
    public static Guid PanelId => new("A1B2C3D4-E5F6-7890-ABCD-EF1234567890");

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Unsubscribes from the view models, which came from the container rather than being
            // created here, before disposing the three child views that this panel did create.
            _agentVm.LoginRequired -= OnLoginRequired;
            _commandVm.LoginRequired -= OnLoginRequired;
            _agentTabButton.Click -= OnAgentTabClicked;
            _commandsTabButton.Click -= OnCommandsTabClicked;
            _timelineTabButton.Click -= OnTimelineTabClicked;
            _agentView.Dispose();
            _commandView.Dispose();
            _topBar.Dispose();
        }

        base.Dispose(disposing);
    }

    public MainPanel()
    {
        // Calls Initialize on the resolved ConversationManager before any view model is resolved
        // or any view is built.
        ServiceContainer.Instance.Resolve<ConversationManager>().Initialize();
        _topBarVm = ServiceContainer.Instance.Resolve<TopBarViewModel>();

        _agentVm = ServiceContainer.Instance.Resolve<AgentViewModel>();
        _commandVm = ServiceContainer.Instance.Resolve<CommandViewModel>();
        AttachmentsViewModel attachmentsVm = ServiceContainer.Instance.Resolve<AttachmentsViewModel>();
        RhinoCommandRegistrar commandRegistrar = ServiceContainer.Instance.Resolve<RhinoCommandRegistrar>();
        ITimelineService timelineService = ServiceContainer.Instance.Resolve<ITimelineService>();

        // Both view models send LoginRequired to the same handler, so a login need from either tab
        // goes through the top bar view model.
        _agentVm.LoginRequired += OnLoginRequired;
        _commandVm.LoginRequired += OnLoginRequired;

        _topBar = new TopBarView(_topBarVm);
        _agentView = new AgentView(_agentVm, attachmentsVm, timelineService);
        _commandView = new CommandView(_commandVm, commandRegistrar, timelineService);

        // Tab buttons
        _agentTabButton = new Button { Text = "Agent", Width = 70 };
        _agentTabButton.Click += OnAgentTabClicked;

        _commandsTabButton = new Button { Text = "Commands", Width = 90 };
        _commandsTabButton.Click += OnCommandsTabClicked;

        _timelineTabButton = new Button { Text = "Timeline", Width = 90 };
        _timelineTabButton.Click += OnTimelineTabClicked;

        // Runs before any click has happened, so it uses the default active tab (Agent).
        UpdateTabButtonStyles();

        // The initial order is Agent, Commands, then an expanding spacer that pushes the buttons
        // to the left.
        var tabBar = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            Padding = new Padding(0, 3, 0, 3),
            Items =
            {
                new StackLayoutItem(_agentTabButton, false),
                new StackLayoutItem(_commandsTabButton, false),
                new StackLayoutItem(null, true) // horizontal spacer
            }
        };

        if (TimelineFeaturePolicy.ShouldShowTimelineUi())
        {
            // Inserting at index 2 puts Timeline after Commands and before the spacer, so it stays
            // with the other left-aligned buttons.
            tabBar.Items.Insert(2, new StackLayoutItem(_timelineTabButton, false));
        }

        _tabContentContainer = new Panel
        {
            Content = _agentView
        };

        var layout = new TableLayout();
        // The top bar and tab bar rows keep their natural height. Only the content row, with
        // ScaleHeight set to true, takes up extra space.
        layout.Rows.Add(new TableRow(new TableCell(_topBar, true)) { ScaleHeight = false });
        layout.Rows.Add(new TableRow(new TableCell(tabBar, true)) { ScaleHeight = false });
        layout.Rows.Add(new TableRow(new TableCell(_tabContentContainer, true)) { ScaleHeight = true });

        layout.Spacing = new Size(5, 5);
        layout.Padding = new Padding(10);
        Content = layout;

        // This call is not awaited, so the constructor returns while auto-login carries on.
        _topBarVm.TryAutoLoginAsync();
    }

    private void OnLoginRequired(object sender, EventArgs e)
    {
        _topBarVm.RequestLogin();
    }

    private void OnAgentTabClicked(object sender, EventArgs e)
    {
        ActivateTab(MainPanelTab.Agent);
    }

    private void OnCommandsTabClicked(object sender, EventArgs e)
    {
        ActivateTab(MainPanelTab.Commands);
    }

    private void OnTimelineTabClicked(object sender, EventArgs e)
    {
        // Leaves _activeTab and the content container unchanged and opens the Timeline web panel
        // by its id instead.
        Panels.OpenPanel(TimelineWebView.PanelId);
    }

    private void ActivateTab(MainPanelTab tab)
    {
        // Clicking the tab that is already active does nothing; the content is not reassigned and
        // the buttons are not restyled.
        if (_activeTab == tab)
        {
            return;
        }

        _activeTab = tab;

        // The discard arm falls back to the agent view for any value without its own case.
        _tabContentContainer.Content = tab switch
        {
            MainPanelTab.Agent => _agentView,
            MainPanelTab.Commands => _commandView,
            _ => _agentView
        };


        UpdateTabButtonStyles();
    }

    private void UpdateTabButtonStyles()
    {
        Color activeColor = Colors.CornflowerBlue;
        Color inactiveColor = Colors.Transparent;

        _agentTabButton.BackgroundColor = _activeTab == MainPanelTab.Agent ? activeColor : inactiveColor;
        _commandsTabButton.BackgroundColor = _activeTab == MainPanelTab.Commands ? activeColor : inactiveColor;
        // The Timeline button never becomes the active tab, so it always gets the inactive colour.
        _timelineTabButton.BackgroundColor = inactiveColor;
    }

    private enum MainPanelTab
    {
        Agent,
        Commands
    }
}

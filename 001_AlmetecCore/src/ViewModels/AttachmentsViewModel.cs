/*
 * Holds the attachments for the next message: up to five images, a replaceable set of mentioned
 * items, and up to ten allowed folders. All three collections share one change handler. It
 * re-raises every derived property and refreshes the capture and clear-all commands. For folder
 * changes it also pushes the whole folder list to SafeFileAccess. TakeSnapshot copies the current
 * lists. ClearTransient empties images and mentions but keeps folders, so folder access carries
 * over between messages.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Almetec.Core.Enums;
using Almetec.Core.Models;
using Almetec.Core.Models.Api;
using Almetec.Core.Services;

namespace Almetec.Core.ViewModels;

public class AttachmentsViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// The limits are enforced by AddImage, LoadFiles and AddAllowedFolder; SetMentionedItems has
    /// no limit.
    /// </summary>
    public const int MaxImages = 5;
    public const int MaxFolders = 10;

    private readonly IImageServices _imageServices;

    public AttachmentsViewModel(IImageServices imageServices)
    {
        _imageServices = imageServices;

        Images = [];
        MentionedItems = [];
        AllowedFolders = [];

        Images.CollectionChanged += OnCollectionChanged;
        MentionedItems.CollectionChanged += OnCollectionChanged;
        AllowedFolders.CollectionChanged += OnCollectionChanged;

        // The CanExecute lambdas read the limits live, and OnCollectionChanged raises
        // RaiseCanExecuteChanged so the UI re-queries them.
        CaptureViewportCommand = new RelayCommand(OnCaptureViewport, () => CanAddMoreImages);
        ClearAllCommand = new RelayCommand(OnClearAll, () => HasAttachments);
        RemoveImageCommand = new RelayCommand<ImageAttachment>(OnRemoveImage);
        RemoveFolderCommand = new RelayCommand<string>(OnRemoveFolder);
    }

    public ObservableCollection<ImageAttachment> Images { get; }
    public ObservableCollection<MentionedItem> MentionedItems { get; }
    public ObservableCollection<string> AllowedFolders { get; }

    public ICommand CaptureViewportCommand { get; }
    public ICommand ClearAllCommand { get; }
    public ICommand RemoveImageCommand { get; }
    public ICommand RemoveFolderCommand { get; }

    public bool HasAttachments => Images.Count > 0 || MentionedItems.Count > 0 || AllowedFolders.Count > 0;
    public bool HasMentionedItems => MentionedItems.Count > 0;
    public bool CanAddMoreImages => Images.Count < MaxImages;
    public bool CanAddMoreFolders => AllowedFolders.Count < MaxFolders;

    /// <summary>
    /// Example: 2 images, mentions with categories Wall, Wall, Door and 1 folder give "2 image(s),
    /// 2 wall(s), 1 door(s), 1 folder(s)". Category groups appear in order of first occurrence.
    /// </summary>
    public string Summary
    {
        get
        {
            List<string> parts = [];

            if (Images.Count > 0)
                parts.Add($"{Images.Count} image(s)");

            if (MentionedItems.Count > 0)
            {
                IEnumerable<string> counts = MentionedItems
                    .GroupBy(m => m.Category)
                    .Select(g => $"{g.Count()} {g.Key.ToLowerInvariant()}(s)");

                parts.Add(string.Join(", ", counts));
            }

            if (AllowedFolders.Count > 0)
                parts.Add($"{AllowedFolders.Count} folder(s)");

            return parts.Count > 0 ? string.Join(", ", parts) : string.Empty;
        }
    }

    public void AddImage(ImageAttachment image)
    {
        if (!CanAddMoreImages)
            return;

        Images.Add(image);
    }

    /// <summary>
    /// Loading stops at the first path once five images are held. A file that fails to load,
    /// returning a null attachment, is skipped without using a slot.
    /// </summary>
    public void LoadFiles(IEnumerable<string> filePaths)
    {
        foreach (var path in filePaths)
        {
            if (!CanAddMoreImages)
                break;

            var (attachment, _) = _imageServices.LoadFile(path);

            if (attachment is not null)
                AddImage(attachment);
        }
    }

    /// <summary>
    /// Replaces the whole list, so one change notification runs per cleared set and per added item.
    /// Duplicates are kept.
    /// </summary>
    public void SetMentionedItems(List<MentionedItem> items)
    {
        MentionedItems.Clear();

        foreach (var item in items)
            MentionedItems.Add(item);
    }

    /// <summary>
    /// The limit is checked before the duplicate test. Contains uses default string equality, so
    /// paths that differ only in case count as distinct.
    /// </summary>
    public void AddAllowedFolder(string path)
    {
        if (!CanAddMoreFolders)
            return;

        if (AllowedFolders.Contains(path))
            return;

        AllowedFolders.Add(path);
    }

    /// <summary>
    /// Removing a path that is not present does nothing.
    /// </summary>
    public void RemoveAllowedFolder(string path) => AllowedFolders.Remove(path);

    private void OnCaptureViewport()
    {
        var image = _imageServices.CaptureActiveViewport();

        if (image is not null)
            AddImage(image);
    }

    /// <summary>
    /// Also clears folders, unlike ClearTransient.
    /// </summary>
    private void OnClearAll()
    {
        Images.Clear();
        MentionedItems.Clear();
        AllowedFolders.Clear();
    }

    private void OnRemoveImage(ImageAttachment? image)
    {
        if (image is not null)
            Images.Remove(image);
    }

    private void OnRemoveFolder(string? folder)
    {
        if (folder is not null)
            AllowedFolders.Remove(folder);
    }

    /// <summary>
    /// The snapshot holds new lists, so later changes to the collections don't alter it.
    /// </summary>
    public AttachmentSnapshot TakeSnapshot() => new()
    {
        Images = Images.ToList(),
        MentionedItems = MentionedItems.ToList(),
        AllowedFolders = AllowedFolders.ToList(),
    };

    public void ClearTransient()
    {
        Images.Clear();
        MentionedItems.Clear();
    }

    private void OnCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Only folder changes resync SafeFileAccess, passing the complete current collection.
        if (sender == AllowedFolders)
            SafeFileAccess.UpdateAllowedFolders(AllowedFolders);

        OnPropertyChanged(nameof(HasAttachments));
        OnPropertyChanged(nameof(HasMentionedItems));
        OnPropertyChanged(nameof(CanAddMoreImages));
        OnPropertyChanged(nameof(CanAddMoreFolders));
        OnPropertyChanged(nameof(Summary));

        ((RelayCommand)CaptureViewportCommand).RaiseCanExecuteChanged();
        ((RelayCommand)ClearAllCommand).RaiseCanExecuteChanged();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    public void Dispose()
    {
        Images.CollectionChanged -= OnCollectionChanged;
        MentionedItems.CollectionChanged -= OnCollectionChanged;
        AllowedFolders.CollectionChanged -= OnCollectionChanged;

        GC.SuppressFinalize(this);
    }
}

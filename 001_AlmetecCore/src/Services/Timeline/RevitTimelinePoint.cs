/*
 * Holds an X, Y, Z triple, used for both points and directions.
 */
namespace Almetec.Core.Services.Timeline;

public sealed record RevitTimelinePoint(double X, double Y, double Z);

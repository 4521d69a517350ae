namespace MixShot
{
    // What a feedback window or report is about.
    internal enum FeedbackKind { Bug, Idea, Crash }
}

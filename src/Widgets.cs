/*
 * Declares four enums shared by the UI: button styles, download task states, icon identifiers and
 * per-task commands. Every member has an explicit value, so its integer stays fixed if members are
 * reordered.
 */
namespace LiteGet
{
    /// <summary>
    /// Chooses a SoftButton style; the update dialog uses Primary for the download button and
    /// Secondary for confirm.
    /// </summary>
    internal enum BtnKind
    {
        Primary = 0,
        Secondary = 1,
        Ghost = 2,
        Tint = 3,
        Danger = 4,
    }

    internal enum DlState
    {
        Pending = 0,
        Preparing = 1,
        Running = 2,
        Done = 3,
        Failed = 4,
        Canceled = 5,
        Skipped = 6,
    }

    internal enum Glyph
    {
        /// <summary>
        /// None is 0, the value of an unset Glyph field.
        /// </summary>
        None = 0,
        Download = 1,
        ArrowDown = 2,
        Folder = 3,
        FolderPlus = 4,
        Open = 5,
        Clipboard = 6,
        Sheet = 7,
        Trash = 8,
        Play = 9,
        Pause = 10,
        Stop = 11,
        Plus = 12,
        Minus = 13,
        Close = 14,
        Maximize = 15,
        Restore = 16,
        Check = 17,
        Cross = 18,
        Clock = 19,
        Retry = 20,
        Link = 21,
        CaretDown = 22,
        Search = 23,
        Wand = 24,
        Settings = 25,
        Info = 26,
    }

    internal enum TaskCommand
    {
        Open = 0,
        OpenFolder = 1,
        CopyLink = 2,
        Retry = 3,
        Remove = 4,
        CopyPath = 5,
    }
}

/*
 * Pairs a minute count with the text shown for one selectable choice.
 */
using System.Diagnostics.CodeAnalysis;

using TellaVia.App.Controls;
using TellaVia.App.Localization;

namespace TellaVia.App.Views.Settings
{
    /// <summary>خيار فترة قفل الشاشة.</summary>
    public sealed class LockChoice
    {
        public int Minutes { get; init; }
        public string Label { get; init; } = "";
        /// <summary>
        /// Controls that render items through ToString show this label.
        /// </summary>
        public override string ToString() => Label;
    }
}

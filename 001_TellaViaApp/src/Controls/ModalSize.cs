namespace TellaVia.App.Controls;

/// <summary>How much of the window a modal takes.</summary>
public enum ModalSize
{
    /// <summary>A narrow card for a short form.</summary>
    Sm,
    /// <summary>A wide card for a document or a report.</summary>
    Lg,
    /// <summary>Most of the window, for a panel with its own navigation.</summary>
    Expanded,
    /// <summary>The whole window but a margin.</summary>
    Full,
}

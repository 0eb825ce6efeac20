namespace GatedTunnel.Gui;

public enum Tone
{
    Neutral,
    Good,
    Busy,
    Bad,
}

/// <summary>What the window shows, as the presenter computed it.</summary>
public sealed record View(string Headline, string Detail, Tone Tone, string PrimaryAction, bool PrimaryEnabled,
    string? EnrolAction, string? Error, bool UpdateReady, bool CanApplyUpdate, string Footer,
    string? Warning = null, bool ConnectAnyway = false);

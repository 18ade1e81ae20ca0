namespace ZenroRia.App.ViewModels;

/// <summary>
/// How the Home page's ring pulses: not at all, slowly while connected, quickly while busy.
/// </summary>
public enum PulseAnimation
{
    None,
    Breathing,
    Active,
}

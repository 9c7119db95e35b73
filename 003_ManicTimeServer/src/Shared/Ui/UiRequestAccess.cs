namespace Oblatix.ManicTime.Shared.Ui;

/// <summary>Who may send a request of the web UI.</summary>
public enum UiRequestAccess
{
    SignedInUser
}

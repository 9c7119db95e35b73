namespace Oblatix.ManicTime.Shared.Ui;

/// <summary>Marks a request the web UI may send to ui-api/uiRequest, and who may send it.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class UiRequestAttribute : Attribute
{
    public UiRequestAttribute(UiRequestAccess access)
    {
        Access = access;
    }

    public UiRequestAccess Access { get; }
}

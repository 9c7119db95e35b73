namespace Oblatix.ManicTime.Server.Mailing;

/// <summary>The model of a mail view: the view's name and the mail's subject.</summary>
public interface IMailTemplateViewModel
{
    string TemplateName { get; }

    string Subject { get; }
}

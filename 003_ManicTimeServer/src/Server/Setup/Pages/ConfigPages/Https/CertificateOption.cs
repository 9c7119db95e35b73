/*
 * Pairs a certificate with the title shown for it in a selection list.
 */
using System.Security.Cryptography.X509Certificates;

namespace Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.Https;

public class CertificateOption
{
    public string? Title { get; set; }
    public X509Certificate2? Certificate { get; set; }
}

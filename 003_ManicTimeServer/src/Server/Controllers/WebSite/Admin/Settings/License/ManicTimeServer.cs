/*
 * Holds a license key, name and quantity behind System.ComponentModel.License, so it can be used
 * wherever that framework type is expected. Nothing sets these values after construction, and
 * disposal does nothing because the class owns no resources.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

internal class WebSiteLicenseCollection : System.ComponentModel.License
{
    private string _key;
    private int _quantity;
    private string _name;

    public WebSiteLicenseCollection(
        string key,
        int quantity,
        string name)
    {
        _key = key;
        _quantity = quantity;
        _name = name;
    }

    public override string LicenseKey
    {
        get
        {
            return _key;
        }
    }

    public string Name
    {
        get
        {
            return _name;
        }
    }

    public int Quantity
    {
        get
        {
            return _quantity;
        }
    }

    public override void Dispose()
    {
    }
}

// Stand-in for the ArcGIS Engine licence API (ESRI.ArcGIS.esriSystem), which can't be had here.
// Only the members AppInit calls. It refuses every product: no licence is ever available.
namespace ESRI.ArcGIS.esriSystem
{
    public enum esriLicenseProductCode
    {
        esriLicenseProductCodeEngine,
        esriLicenseProductCodeArcInfo,
        esriLicenseProductCodeArcView,
        esriLicenseProductCodeArcEditor
    }

    public enum esriLicenseStatus
    {
        esriLicenseAvailable,
        esriLicenseUnavailable
    }

    public interface IAoInitialize
    {
        esriLicenseStatus IsProductCodeAvailable(esriLicenseProductCode ProductCode);
        esriLicenseStatus Initialize(esriLicenseProductCode ProductCode);
    }

    public class AoInitializeClass : IAoInitialize
    {
        public esriLicenseStatus IsProductCodeAvailable(esriLicenseProductCode ProductCode)
        {
            return esriLicenseStatus.esriLicenseUnavailable;
        }

        public esriLicenseStatus Initialize(esriLicenseProductCode ProductCode)
        {
            return esriLicenseStatus.esriLicenseUnavailable;
        }
    }
}

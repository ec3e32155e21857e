// Stand-in for the ArcGIS Engine command interfaces (ESRI.ArcGIS.SystemUI), which can't be had here.
// Only the members the library reads from a plug-in's classes.
namespace ESRI.ArcGIS.SystemUI
{
    public interface ICommand
    {
        string Name { get; }
        string Caption { get; }
    }

    public interface IToolBarDef
    {
        string Name { get; }
        string Caption { get; }
    }
}

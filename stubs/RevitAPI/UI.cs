// Stand-in de la API de Revit 2025 (Autodesk.Revit.UI, .Attributes, .Exceptions): la interfaz
// de Revit sin ventanas. TaskDialog escribe en la consola y guarda el último diálogo.
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) => Mode = mode;
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class OperationCanceledException : Exception { }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }
    public enum TaskDialogResult { None, Ok, Cancel, Close }

    public static class TaskDialog
    {
        /// <summary>Solo en el stand-in: título y texto del último diálogo, para que una prueba lo lea.</summary>
        public static string? LastShown { get; private set; }

        /// <summary>
        /// Returns Close at once with no user choice, unlike Revit, whose dialog waits for the user
        /// and returns the button pressed.
        /// </summary>
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            LastShown = title + ": " + mainInstruction;
            Console.WriteLine(LastShown);
            return TaskDialogResult.Close;
        }
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public class ExternalEvent
    {
        private ExternalEvent() { }
        /// <summary>
        /// The handler is not kept, so nothing ever runs it.
        /// </summary>
        public static ExternalEvent Create(IExternalEventHandler handler) => new();

        /// <summary>Revit llama al Execute del manejador cuando queda libre; sin Revit no hay quien lo llame.</summary>
        public ExternalEventRequest Raise() => ExternalEventRequest.Pending;
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; } = null!;
    }

    public class UIDocument
    {
        public UIDocument(Document document) => Document = document;
        public Document Document { get; }
        public View? ActiveView { get; set; }

        /// <summary>El usuario coloca una instancia del tipo.</summary>
        public void PromptForFamilyInstancePlacement(FamilySymbol familySymbol) =>
            Document.Add(new FamilyInstance { TypeId = familySymbol.Id }, false);
    }

    public class UIApplication
    {
        private readonly Dictionary<Guid, DockablePane> _panes = new();
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application) => Application = application;
        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public UIDocument? ActiveUIDocument { get; private set; }

        public UIDocument OpenAndActivateDocument(string fileName) => ActiveUIDocument = new UIDocument(Application.OpenDocumentFile(fileName));

        /// <summary>
        /// Any id gives a pane, registered or not; Revit throws for an id with no registered pane.
        /// </summary>
        public DockablePane GetDockablePane(DockablePaneId id) =>
            _panes.TryGetValue(id.Guid, out var pane) ? pane : _panes[id.Guid] = new DockablePane();
    }

    public class DockablePaneId
    {
        public DockablePaneId(Guid value) => Guid = value;
        public Guid Guid { get; }
    }

    public class DockablePane
    {
        private bool _shown;
        internal DockablePane() { }
        public void Show() => _shown = true;
        public bool IsShown() => _shown;
    }

    public enum DockPosition { Top, Left, Right, Bottom, Floating, Tabbed }

    public class DockablePaneState
    {
        public DockPosition DockPosition { get; set; }
    }

    public class DockablePaneProviderData
    {
        public FrameworkElement? FrameworkElement { get; set; }
        public DockablePaneState? InitialState { get; set; }
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    public class UIControlledApplication
    {
        internal UIControlledApplication() { }

        /// <summary>
        /// The id and title are dropped; only the provider's setup runs, with empty data.
        /// </summary>
        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider) =>
            provider.SetupDockablePane(new DockablePaneProviderData());

        /// <summary>
        /// Does nothing; Revit throws when a tab of that name already exists.
        /// </summary>
        public void CreateRibbonTab(string tabName) { }
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName) => new();
    }

    public class RibbonItemData
    {
        public string? ToolTip { get; set; }
        public string? LongDescription { get; set; }
    }

    public class ButtonData : RibbonItemData
    {
        public ImageSource? LargeImage { get; set; }
        public ImageSource? Image { get; set; }
    }

    public class PushButtonData : ButtonData
    {
        /// <summary>Revit crea la clase className de assemblyName al pulsar el botón.</summary>
        public PushButtonData(string name, string text, string assemblyName, string className) { }
    }

    public class RibbonItem
    {
        internal RibbonItem() { }
    }

    public class RibbonPanel
    {
        internal RibbonPanel() { }
        public RibbonItem AddItem(RibbonItemData itemData) => new();
    }
}

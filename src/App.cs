/*
 * Registers a dockable catalog pane and a ribbon tab with two push buttons when Revit starts, and
 * binds each button to a command class in this same assembly. OnStartup creates the pane, keeps it
 * in a static field so other code can reach it, and registers it under PaneId before building the
 * tab, panel and buttons. LoadRibbonImage finds icons by probing folders relative to the assembly
 * and returns null when nothing loads, so a missing icon leaves a button without an image. Any
 * other exception during startup is shown in a dialog and reported as a failed startup.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using BelleVel.UI;

namespace BelleVel
{
    public class App : IExternalApplication
    {
        // Instancia estática accesible globalmente para llamar al Logger y el Handler
        public static MainDockablePane MainPaneInstance;

        // Ruta física del add-in en disco
        public static string AddinPath = Assembly.GetExecutingAssembly().Location;

        // Identificador único del panel acoplable de BIMkitz
        public static DockablePaneId PaneId = new DockablePaneId(new Guid("d7f5e8b0-5e3e-4b2a-8b1e-7f8e3a2b1c4d"));

        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                // 1. Crear e integrar el panel acoplable en Revit
                MainPaneInstance = new MainDockablePane();
                application.RegisterDockablePane(PaneId, "BIMkitz Catalog", MainPaneInstance);

                // 2. Crear la pestaña profesional "BIMkitz" en Revit
                string tabName = "BIMkitz";
                // If creating the tab throws, control jumps to the catch below and no buttons are
                // added, although the pane registered above stays registered.
                application.CreateRibbonTab(tabName);

                // 3. Crear el panel principal "Productividad" dentro de nuestra pestaña
                RibbonPanel panel = application.CreateRibbonPanel(tabName, "Productividad");

                // 4. Configurar e incorporar el botón principal para abrir el catálogo
                PushButtonData showPaneButtonData = new PushButtonData(
                    "BtnBIMkitz",
                    "Abrir\nCatálogo",
                    AddinPath,
                    "BelleVel.Commands.ShowCatalogCommand"
                );
                showPaneButtonData.ToolTip = "Abre el catálogo interactivo de familias BIMkitz.";
                showPaneButtonData.LongDescription = "Explora la biblioteca en la nube, busca componentes y coloca familias paramétricas optimizadas directamente en el proyecto activo.";

                // Cargar e insertar iconos del AddIn
                BitmapImage largeImg = LoadRibbonImage("logo_32.png", 32) ?? LoadRibbonImage("logo.png", 32);
                // The small icon falls back to the large one, so a missing 16-pixel file reuses
                // the 32-pixel image. If both are null, the checks below leave the button image
                // unset.
                BitmapImage smallImg = LoadRibbonImage("logo_16.png", 16) ?? largeImg;
                if (largeImg != null) showPaneButtonData.LargeImage = largeImg;
                if (smallImg != null) showPaneButtonData.Image = smallImg;

                // 5. Configurar e incorporar el botón auxiliar de Recargar UI
                PushButtonData reloadButtonData = new PushButtonData(
                    "BtnReloadUI",
                    "Recargar\nUI",
                    AddinPath,
                    "BelleVel.Commands.ReloadUICommand"
                );
                reloadButtonData.ToolTip = "Recarga el panel web de BIMkitz.";
                reloadButtonData.LongDescription = "Actualiza el contenido y la interfaz visual del catálogo sin necesidad de reiniciar Autodesk Revit.";

                // The reload icons use the same lookup as the catalog icons: the "_32" file first,
                // then the unsuffixed name, both decoded at 32 pixels.
                BitmapImage reloadLargeImg = LoadRibbonImage("reload_32.png", 32) ?? LoadRibbonImage("reload.png", 32);
                BitmapImage reloadSmallImg = LoadRibbonImage("reload_16.png", 16) ?? reloadLargeImg;
                if (reloadLargeImg != null) reloadButtonData.LargeImage = reloadLargeImg;
                if (reloadSmallImg != null) reloadButtonData.Image = reloadSmallImg;

                // 6. Unificar botones en el panel
                panel.AddItem(showPaneButtonData);
                // The order of the AddItem calls is the order in which the buttons appear in the
                // panel.
                panel.AddItem(reloadButtonData);

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Only the exception message is shown, and Failed is returned.
                TaskDialog.Show("BIMkitz Error", "Error durante el inicio del complemento:\n" + ex.Message);
                return Result.Failed;
            }
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            // Nothing is released here, and the static pane instance stays referenced.
            return Result.Succeeded;
        }

        // Carga un icono del ribbon buscando en varias carpetas candidatas
        private static BitmapImage LoadRibbonImage(string fileName, int decodeSize = 0)
        {
            try
            {
                // AddinPath is the assembly file itself, so probing starts from the folder that
                // contains it.
                string folder = Path.GetDirectoryName(AddinPath);

                // The candidates are tried in order, and the first folder that holds the file
                // wins. For example, with the assembly in bin\Debug, bin\Debug\Resources is tried
                // first, then the Resources folder two levels up, then the same two places for UI.
                string[] candidates = new string[]
                {
                    Path.Combine(folder, "Resources"),
                    Path.GetFullPath(Path.Combine(folder, "..", "..", "Resources")),
                    Path.Combine(folder, "UI"),
                    Path.GetFullPath(Path.Combine(folder, "..", "..", "UI"))
                };

                foreach (var candidate in candidates)
                {
                    if (Directory.Exists(candidate))
                    {
                        string filePath = Path.Combine(candidate, fileName);
                        if (File.Exists(filePath))
                        {
                            BitmapImage img = new BitmapImage();
                            img.BeginInit();
                            img.UriSource = new Uri(filePath, UriKind.Absolute);
                            // When decodeSize is 0, the icon keeps its native size. Any positive
                            // value sets both width and height, so a 64x48 source decoded at 32
                            // comes out as 32x32.
                            if (decodeSize > 0)
                            {
                                img.DecodePixelWidth = decodeSize;
                                img.DecodePixelHeight = decodeSize;
                            }
                            // OnLoad reads the whole file during EndInit, so the file is not held
                            // open. IgnoreImageCache forces a replaced file on disk to be read
                            // again.
                            img.CacheOption = BitmapCacheOption.OnLoad;
                            img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                            img.EndInit();
                            // Freezing makes the bitmap read-only and usable from other threads.
                            img.Freeze();
                            return img;
                        }
                    }
                }
            }
            catch
            {
                // Silencia errores de recursos independientes
            }
            // Returns null when no candidate holds the file. A load error also returns null at
            // once, without trying the remaining folders.
            return null;
        }
    }
}

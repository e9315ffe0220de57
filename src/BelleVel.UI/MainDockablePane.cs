/*
 * Hosts a local web UI inside a Revit dockable pane and connects it to Revit and to the user's
 * file system. The constructor builds the WPF page and pairs each command handler with an
 * ExternalEvent. On the first Loaded event the WebView2 control is created, locked down, mapped to
 * a local UI folder and pointed at its login page. JSON messages from the page are dispatched by
 * their "command" field: most of them download assets into per-user folders, copy their inputs
 * into a handler and Raise its event so Revit runs the work later, and the handlers report back by
 * calling script functions on the page through the UI dispatcher. A loopback HTTP listener,
 * started and stopped by page commands, receives login tokens from the system browser and passes
 * them to the page.
 */
using Autodesk.Revit.UI;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Runtime.InteropServices;

namespace BelleVel.UI
{
    /// <summary>
    /// Implements IDockablePaneProvider so Revit can host this Page as a pane. All state is per
    /// instance except the shared HttpClient. The web page drives nearly everything through
    /// WebView_WebMessageReceived, and results flow back only through ExecuteScriptAsync calls to
    /// optional window functions that the page may or may not define.
    /// </summary>
    public class MainDockablePane : Page, IDockablePaneProvider
    {
        /// <summary>
        /// Created in the constructor, but its CoreWebView2 stays null until
        /// MainDockablePane_Loaded finishes EnsureCoreWebView2Async. That is why every callback
        /// that runs script checks CoreWebView2 first. The message handler skips the check because
        /// messages can only arrive after initialization.
        /// </summary>
        private WebView2 webView;

        // Revit External Events
        private ExternalEvent _insertFamilyEvent;
        /// <summary>
        /// Each handler/event pair follows one pattern. The message handler writes the request's
        /// inputs into properties on the single handler instance and then calls Raise, and Revit
        /// later runs the handler on its own API thread. The properties are read only when Revit
        /// runs it, so inputs written again before that run replace the earlier ones.
        /// </summary>
        private BelleVel.Commands.InsertFamilyHandler _insertFamilyHandler;

        /// <summary>
        /// Unlike the other handlers, this one receives its result callback through its constructor
        /// rather than an OnCompleted property. See the constructor for how the family list reaches
        /// the page.
        /// </summary>
        private ExternalEvent _getProjectFamiliesEvent;
        private BelleVel.Commands.GetProjectFamiliesHandler _getProjectFamiliesHandler;

        private ExternalEvent _createMaterialEvent;
        private BelleVel.Commands.CreateMaterialHandler _createMaterialHandler;

        private ExternalEvent _loadHatchPatternEvent;
        private BelleVel.Commands.LoadHatchPatternHandler _loadHatchPatternHandler;

        private ExternalEvent _createTitleBlockEvent;
        private BelleVel.Commands.CreateTitleBlockHandler _createTitleBlockHandler;

        // Local Browser OAuth Auth Listener variables
        private HttpListener _authListener;
        /// <summary>
        /// Created with a five-minute lifetime for each browser login. StopGoogleAuthListener
        /// cancels it, disposes it and clears it. The background loop works with its own captured
        /// copy, so clearing this field does not null the loop's reference.
        /// </summary>
        private System.Threading.CancellationTokenSource _authCts;

        // Reutilización de un único HttpClient para evitar el anti-patrón de creación repetida
        private static readonly HttpClient s_httpClient = CreateSecureHttpClient();

        /// <summary>
        /// Builds the one client shared by every download in this class. Pooled connections are
        /// replaced after 15 minutes and closed after 2 idle minutes, multiple HTTP/2 connections
        /// are allowed, and each call made through the client is bounded by a five-minute Timeout.
        /// </summary>
        private static HttpClient CreateSecureHttpClient()
        {
            var handler = new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(15),
                PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
                EnableMultipleHttp2Connections = true,
                ResponseDrainTimeout = TimeSpan.FromSeconds(10)
            };

            return new HttpClient(handler)
            {
                Timeout = TimeSpan.FromMinutes(5)
            };
        }

        /// <summary>
        /// Set only after navigation to the login page has been requested. An early return (missing
        /// runtime, missing UI folder) or an exception leaves it false, so the next Loaded event
        /// tries the whole setup again. Once it is true, later Loaded events return immediately.
        /// </summary>
        private bool _isWebViewInitialized = false;

        /// <summary>
        /// The Conditional attribute removes every call to this method from builds compiled without
        /// the DEBUG symbol. In debug builds each call appends one timestamped line to a file in
        /// the temp folder, and any I/O error is swallowed so a logging failure never reaches the
        /// caller.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private static void LogTrace(string message)
        {
            try
            {
                string logPath = Path.Combine(Path.GetTempPath(), "BelleVel_Trace.txt");
                File.AppendAllText(logPath, $"{DateTime.Now}: {message}\n");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Valida de forma estricta que una URL de origen cumpla con el esquema https 
        /// y pertenezca a un dominio confiable de BelleVel (Cloudflare R2, Supabase, BIMkitz).
        /// </summary>
        /// <param name="url">URL en texto a validar.</param>
        /// <param name="validatedUri">URI validada si aprueba la comprobación de seguridad.</param>
        /// <returns>True si está autorizado.</returns>
        private static bool IsAuthorizedDownloadUrl(string url, out Uri validatedUri)
        {
            // The out value is cleared first so that null and whitespace input leave it null. If
            // the URL parses but is not https, validatedUri still holds the parsed URI while the
            // method returns false, so callers must use it only when the result is true.
            validatedUri = null;
            if (string.IsNullOrWhiteSpace(url)) return false;

            if (!Uri.TryCreate(url, UriKind.Absolute, out validatedUri)) return false;

            // Se exige protocolo seguro https
            if (validatedUri.Scheme != Uri.UriSchemeHttps) return false;

            // The host is lowercased and then matched with case-insensitive suffixes. Each suffix
            // starts with a dot, so only subdomains match: with the suffix ".b.example", the host
            // "a.b.example" passes but "ab.example" does not. The portal host is the one name that
            // is also accepted bare.
            var host = validatedUri.Host.ToLowerInvariant();
            
            // Dominios/Subdominios explícitamente autorizados
            return host.EndsWith(".r2.cloudflarestorage.com", StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith(".r2.dev", StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith(".supabase.co", StringComparison.OrdinalIgnoreCase) ||
                host == "assetportal.example" ||
                host.EndsWith(".assetportal.example", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Valida si una URL es segura para abrir en navegador externo (Lista Blanca estricta: solo https de BIMkitz, Stripe o R2).
        /// </summary>
        private static bool IsAllowedExternalUrl(string url, out Uri uri)
        {
            // Unlike IsAuthorizedDownloadUrl, this method writes the out value only on success, so
            // uri stays null on every false path. Its host list also differs from the download
            // list: it adds two exact hosts and drops one download suffix.
            uri = null;
            if (string.IsNullOrWhiteSpace(url)) return false;

            if (!Uri.TryCreate(url, UriKind.Absolute, out var parsedUri)) return false;

            if (parsedUri.Scheme != Uri.UriSchemeHttps) return false;

            var host = parsedUri.Host.ToLowerInvariant();
            // The two stripe.com names are compared exactly, so their subdomains are rejected. The
            // portal host and the two storage suffixes follow the same dot rule as the download
            // check.
            if (host == "assetportal.example" || host.EndsWith(".assetportal.example", StringComparison.OrdinalIgnoreCase) ||
                host == "buy.stripe.com" || host == "billing.stripe.com" || 
                host.EndsWith(".r2.dev", StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith(".r2.cloudflarestorage.com", StringComparison.OrdinalIgnoreCase))
            {
                uri = parsedUri;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Calcula una ruta absoluta segura validada para evitar ataques de escape de directorios (Path Traversal).
        /// </summary>
        private static string GetSafeLocalFilePath(string baseDir, string candidateName, string extension)
        {
            // Creates baseDir whenever it is missing, even on calls that go on to throw. Callers
            // therefore never need to create the directory themselves before writing to the
            // returned path.
            if (!Directory.Exists(baseDir))
            {
                Directory.CreateDirectory(baseDir);
            }

            // Sanitizar caracteres inválidos y conservar solo el nombre base del archivo
            string sanitizedName = Path.GetFileName(string.Join("_", (candidateName ?? "").Split(Path.GetInvalidFileNameChars())));

            // The name is first split on invalid file-name characters and rejoined with "_", so
            // "a/b:c" becomes "a_b_c", and GetFileName then keeps only the last path segment. A
            // null or blank name, or "." or "..", would point at the folder itself or its parent,
            // so each of these is replaced with "Asset_" followed by 32 hex digits.
            if (string.IsNullOrWhiteSpace(sanitizedName) || sanitizedName == "." || sanitizedName == "..")
            {
                sanitizedName = "Asset_" + Guid.NewGuid().ToString("N");
            }

            // The extension is added after sanitizing. For example, baseDir "C:\X" and the name
            // "Chair" give "C:\X\Chair.rfa". Both paths are made absolute before the prefix
            // comparison so that relative parts cannot skew it. The SecurityException reaches the
            // message handler's outer catch, which shows it in a MessageBox.
            string fullPath = Path.GetFullPath(Path.Combine(baseDir, sanitizedName + extension));
            string fullBaseDir = Path.GetFullPath(baseDir);

            // Verificar estrictamente que la ruta resultante no salga del directorio base
            if (!fullPath.StartsWith(fullBaseDir, StringComparison.OrdinalIgnoreCase))
            {
                throw new System.Security.SecurityException("Intento de escape de ruta detectado.");
            }

            return fullPath;
        }

        /// <summary>
        /// The constructor only builds the visual tree and the handler/event pairs. WebView2
        /// initialization is deferred to the Loaded event, because EnsureCoreWebView2Async is
        /// asynchronous and needs the control to be in a loaded tree.
        /// </summary>
        public MainDockablePane()
        {
            this.Title = "BIMkitz";

            // Two rows are defined, but the WebView spans both of them and is the grid's only
            // child, so it fills the whole page.
            var grid = new Grid { Background = Brushes.White };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            webView = new WebView2();
            Grid.SetRow(webView, 0);
            Grid.SetRowSpan(webView, 2);
            grid.Children.Add(webView);

            this.Content = grid;

            // Initialize Handlers & External Events
            _insertFamilyHandler = new BelleVel.Commands.InsertFamilyHandler();
            _insertFamilyEvent = ExternalEvent.Create(_insertFamilyHandler);

            // Revit calls this lambda with the family collection after it runs the handler. The
            // collection is serialized to a JSON array and placed directly into the script as the
            // argument to updateProjectFamilies. Dispatcher.Invoke moves the script call onto the
            // UI thread, which owns the WebView. The empty catch stops a serialization or dispatch
            // failure from reaching Revit's callback.
            _getProjectFamiliesHandler = new BelleVel.Commands.GetProjectFamiliesHandler((families) =>
            {
                try
                {
                    string jsonArray = JsonSerializer.Serialize(families);
                    Application.Current.Dispatcher.Invoke(async () =>
                    {
                        if (webView != null && webView.CoreWebView2 != null)
                        {
                            await webView.CoreWebView2.ExecuteScriptAsync(
                                "if(window.updateProjectFamilies) window.updateProjectFamilies(" + jsonArray + ");");
                        }
                    });
                }
                catch (Exception) {}
            });
            _getProjectFamiliesEvent = ExternalEvent.Create(_getProjectFamiliesHandler);

            _createMaterialHandler = new BelleVel.Commands.CreateMaterialHandler();
            // The message is serialized as a JSON string literal, so its quotes and newlines are
            // escaped before it goes into the script. A null message becomes "". The success flag
            // is lowercased to the script literals true and false. The hatch-pattern and
            // title-block callbacks below follow the same pattern with different page functions.
            _createMaterialHandler.OnCompleted = (success, msg) =>
            {
                Application.Current.Dispatcher.Invoke(async () =>
                {
                    if (webView != null && webView.CoreWebView2 != null)
                    {
                        string jsonMsg = JsonSerializer.Serialize(msg ?? string.Empty);
                        await webView.CoreWebView2.ExecuteScriptAsync(
                            $"if(window.onMaterialCreated) window.onMaterialCreated({success.ToString().ToLower()}, {jsonMsg});");
                    }
                });
            };
            _createMaterialEvent = ExternalEvent.Create(_createMaterialHandler);

            _loadHatchPatternHandler = new BelleVel.Commands.LoadHatchPatternHandler();
            // Reports pattern-loading results to onHatchLoaded, using the same escaping and the
            // same UI-thread hop as the material callback.
            _loadHatchPatternHandler.OnCompleted = (success, msg) =>
            {
                Application.Current.Dispatcher.Invoke(async () =>
                {
                    if (webView != null && webView.CoreWebView2 != null)
                    {
                        string jsonMsg = JsonSerializer.Serialize(msg ?? string.Empty);
                        await webView.CoreWebView2.ExecuteScriptAsync(
                            $"if(window.onHatchLoaded) window.onHatchLoaded({success.ToString().ToLower()}, {jsonMsg});");
                    }
                });
            };
            _loadHatchPatternEvent = ExternalEvent.Create(_loadHatchPatternHandler);

            // Crear membrete: notifica al WebView el resultado de la creación.
            _createTitleBlockHandler = new BelleVel.Commands.CreateTitleBlockHandler();
            // Reports title-block results to onTitleBlockCreated. Like the other callbacks, it
            // does nothing if the WebView was never initialized.
            _createTitleBlockHandler.OnCompleted = (success, msg) =>
            {
                Application.Current.Dispatcher.Invoke(async () =>
                {
                    if (webView != null && webView.CoreWebView2 != null)
                    {
                        string jsonMsg = JsonSerializer.Serialize(msg ?? string.Empty);
                        await webView.CoreWebView2.ExecuteScriptAsync(
                            $"if(window.onTitleBlockCreated) window.onTitleBlockCreated({success.ToString().ToLower()}, {jsonMsg});");
                    }
                });
            };
            _createTitleBlockEvent = ExternalEvent.Create(_createTitleBlockHandler);

            // Setup runs on Loaded. Unloaded tears down any pending browser-login listener, so
            // closing the pane ends an open login and frees its port.
            this.Loaded += MainDockablePane_Loaded;
            this.Unloaded += (s, e) => StopGoogleAuthListener();
        }

        /// <summary>
        /// Does nothing before initialization. After initialization it reloads whatever page is
        /// current, not necessarily the login page.
        /// </summary>
        public void ReloadWebView()
        {
            if (webView != null && webView.CoreWebView2 != null)
            {
                webView.Reload();
            }
        }

        /// <summary>
        /// Revit calls this when the pane is registered. It hands Revit this page as the pane's
        /// content and docks it on the right when first shown.
        /// </summary>
        public void SetupDockablePane(DockablePaneProviderData data)
        {
            data.FrameworkElement = this;
            data.InitialState = new DockablePaneState
            {
                DockPosition = DockPosition.Right
            };
        }

        /// <summary>
        /// This is an async void event handler, so exceptions are not seen by WPF. The outer catch
        /// turns every failure after the runtime check into a MessageBox.
        /// </summary>
        private async void MainDockablePane_Loaded(object sender, RoutedEventArgs e)
        {
            if (_isWebViewInitialized) return;

            try
            {
                // Verificar componente WebView2 Evergreen Runtime antes de inicializar
                try
                {
                    // A missing runtime is handled in both of the ways it can appear: an empty
                    // version string or a thrown exception. Both paths show a message and return
                    // before _isWebViewInitialized is set, so a later Loaded event checks again.
                    string version = CoreWebView2Environment.GetAvailableBrowserVersionString();
                    if (string.IsNullOrWhiteSpace(version))
                    {
                        MessageBox.Show(
                            "No se detectó el componente Microsoft Edge WebView2 Runtime en este equipo.\n\n" +
                            "Para utilizar BIMkitz dentro de Revit, por favor descargue e instale el instalador Evergreen de WebView2:\n" +
                            "https://go.microsoft.com/fwlink/p/?LinkId=2124703",
                            "BIMkitz - Componente Requerido",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }
                }
                catch (Exception wex)
                {
                    MessageBox.Show(
                        $"Error al comprobar Microsoft Edge WebView2 Runtime:\n{wex.Message}\n\nPor favor descargue e instale Microsoft Edge WebView2 Evergreen Runtime para usar BIMkitz.",
                        "BIMkitz - Error de Runtime",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                // Usar directorio de datos local del usuario
                string userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BelleVel", "WebView2");
                // The user data folder lives under the user's local application data. It has to be
                // placed in CreationProperties before EnsureCoreWebView2Async, because the browser
                // environment is created by that call and does not pick up the setting afterwards.
                if (!Directory.Exists(userDataFolder)) Directory.CreateDirectory(userDataFolder);

                webView.CreationProperties = new CoreWebView2CreationProperties
                {
                    UserDataFolder = userDataFolder
                };

                await webView.EnsureCoreWebView2Async();

                // Hardening Settings
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
                webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
                webView.CoreWebView2.Settings.IsPinchZoomEnabled = false;
                webView.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
                webView.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
                webView.CoreWebView2.Settings.IsBuiltInErrorPageEnabled = false;

                // Handle NewWindowRequested (Block popups directly, allow BIMkitz external links securely)
                webView.CoreWebView2.NewWindowRequested += (s, args) =>
                {
                    // Setting Handled to true stops WebView2 from opening any window of its own.
                    // URLs on the external list go to the default browser through shell execution,
                    // and all others are dropped without notice.
                    args.Handled = true;
                    if (IsAllowedExternalUrl(args.Uri, out var uri))
                    {
                        try
                        {
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                        }
                        catch (Exception) { }
                    }
                };

                // Handle NavigationStarting (Intercept external URLs, block local file navigation)
                webView.CoreWebView2.NavigationStarting += (s, args) =>
                {
                    // An empty URI passes through unchanged. The virtual UI host is allowed only
                    // over http and the backend host only over https. The two storage suffixes are
                    // allowed with any scheme, because their scheme is not checked.
                    if (string.IsNullOrEmpty(args.Uri)) return;

                    // Permitir navegación interna segura al portal web de BIMkitz y bibliotecas autorizadas
                    if (Uri.TryCreate(args.Uri, UriKind.Absolute, out var navUri) &&
                        ((navUri.Scheme == Uri.UriSchemeHttp && navUri.Host.Equals("addinpanel.example", StringComparison.OrdinalIgnoreCase)) ||
                        (navUri.Scheme == Uri.UriSchemeHttps && navUri.Host.Equals("backend-project.example", StringComparison.OrdinalIgnoreCase)) ||
                        navUri.Host.EndsWith(".r2.dev", StringComparison.OrdinalIgnoreCase) ||
                        navUri.Host.EndsWith(".r2.cloudflarestorage.com", StringComparison.OrdinalIgnoreCase)))
                    {
                        return;
                    }

                    // Every other navigation is cancelled inside the WebView. Unlike the
                    // new-window path, any http or https address is then opened in the system
                    // browser, while other schemes are simply cancelled.
                    args.Cancel = true;
                    if (Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri))
                    {
                        if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                        {
                            try
                            {
                                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                            }
                            catch { }
                        }
                    }
                };

                // Subscribed before the page is loaded, so messages posted by the login page's
                // first scripts are received.
                webView.CoreWebView2.WebMessageReceived += WebView_WebMessageReceived;

                // The UI folder is expected in a "UI" subfolder next to the path given by
                // App.AddinPath. Without it the pane stays blank and initialization is retried on
                // the next Loaded event.
                string dllDir = Path.GetDirectoryName(App.AddinPath);
                string uiFolder = Path.Combine(dllDir, "UI");

                if (!Directory.Exists(uiFolder))
                {
                    MessageBox.Show($"La carpeta UI no existe en: {uiFolder}", "BIMkitz Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The mapping serves files from uiFolder under the virtual host, which is why the
                // http-scheme exception in NavigationStarting exists. Setting Source starts the
                // first navigation, and the flag is raised only after both steps succeed.
                webView.CoreWebView2.SetVirtualHostNameToFolderMapping("addinpanel.example", uiFolder, CoreWebView2HostResourceAccessKind.Allow);
                webView.Source = new Uri("http://addinpanel.example/login.html");
                _isWebViewInitialized = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error detallado inicializando WebView2:\n\n{ex.Message}", "BelleVel Error");
            }
        }

        /// <summary>
        /// Expects the page to post an object with a string "command". If a bare string is posted,
        /// root is not an object and TryGetProperty throws, which the outer catch shows as a
        /// MessageBox. Missing required properties (GetProperty) and path-escape exceptions end up
        /// in the same place, and unknown commands are ignored.
        /// </summary>
        private async void WebView_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                var messageString = e.WebMessageAsJson;
                if (string.IsNullOrEmpty(messageString)) return;

                using var doc = JsonDocument.Parse(messageString);
                var root = doc.RootElement;
                
                if (!root.TryGetProperty("command", out var commandElement)) return;
                
                string command = commandElement.GetString();

                // The two login commands return at once. Their work happens on the listener's
                // background task or in StopGoogleAuthListener, not in this handler.
                if (command == "StartGoogleLogin")
                {
                    StartGoogleBrowserLogin();
                    return;
                }

                if (command == "CancelGoogleLogin")
                {
                    StopGoogleAuthListener();
                    return;
                }

                if (command == "InsertFamily")
                {
                    // Both properties are required; a missing one throws into the outer catch. The
                    // URL is checked before any file work, so a rejected URL creates no folders.
                    string downloadUrl = root.GetProperty("url").GetString();
                    string familyName = root.GetProperty("name").GetString();

                    // Validar que la URL de la familia es legítima y cumple con el protocolo HTTPS estricto
                    if (!IsAuthorizedDownloadUrl(downloadUrl, out var parsedUri))
                    {
                        MessageBox.Show("Descarga bloqueada: Dominio o protocolo no autorizado por motivos de seguridad.", "BelleVel Seguridad");
                        return;
                    }

                    // Save to local AppData
                    string localFamilyDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelleVel", "Families");
                    if (!Directory.Exists(localFamilyDir)) Directory.CreateDirectory(localFamilyDir);

                    // The family name is sanitized once and reused throughout. downloadedName is
                    // the sanitized stem, for example "Chair" from "...\Families\Chair.rfa", and
                    // that stem is what the page later receives to mark the card.
                    string rfaPath = GetSafeLocalFilePath(localFamilyDir, familyName, ".rfa");
                    string downloadedName = Path.GetFileNameWithoutExtension(rfaPath);

                    // Reutilizar una copia previa guardada en la carpeta temporal
                    string tempFamilyPath = Path.Combine(Path.GetTempPath(), "BelleVel", Path.GetFileName(rfaPath));
                    // A copy in the temp folder under the same file name is moved into the
                    // families folder instead of being downloaded again. A failed move is ignored,
                    // and the download below then runs because the file still does not exist.
                    if (!File.Exists(rfaPath) && File.Exists(tempFamilyPath))
                    {
                        try
                        {
                            File.Move(tempFamilyPath, rfaPath, true);
                        }
                        catch { }
                    }

                    if (!File.Exists(rfaPath))
                    {
                        // ResponseHeadersRead lets the body stream straight to disk instead of
                        // being buffered in memory. Writing to a ".part" file and renaming it only
                        // after the copy finishes means the final name exists only for complete
                        // downloads, which is what the File.Exists cache check above relies on. A
                        // non-success status throws before any file is created.
                        using (var response = await s_httpClient.GetAsync(parsedUri.AbsoluteUri, HttpCompletionOption.ResponseHeadersRead))
                        {
                            response.EnsureSuccessStatusCode();
                            using (var stream = await response.Content.ReadAsStreamAsync())
                            using (var fileStream = new FileStream(rfaPath + ".part", FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                            {
                                await stream.CopyToAsync(fileStream);
                            }
                            File.Move(rfaPath + ".part", rfaPath, true);
                        }
                    }

                    // Trigger ExternalEvent
                    _insertFamilyHandler.FamilyFilePath = rfaPath;
                    // Raise only queues the insertion; Revit runs it later. The page is therefore
                    // told the family is downloaded before the insertion has actually happened.
                    _insertFamilyEvent.Raise();

                    // Tell WebView that download is completed immediately so card shows checkmark
                    string jsonName = JsonSerializer.Serialize(downloadedName);
                    // This call is not awaited, so the handler finishes without waiting for the
                    // script to run.
                    webView.CoreWebView2.ExecuteScriptAsync($"if(window.markAsDownloaded) window.markAsDownloaded({jsonName});");
                }
                else if (command == "GetDownloadedFamilies")
                {
                    string localFamilyDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelleVel", "Families");
                    string tempFamilyDir = Path.Combine(Path.GetTempPath(), "BelleVel");

                    // Stems from the families folder and the temp folder are merged into one set.
                    // The set ignores case, so "Chair" and "chair" count once, and a folder that
                    // does not exist is skipped. The page receives the set as a JSON array of
                    // names without extensions.
                    var downloaded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    if (Directory.Exists(localFamilyDir))
                    {
                        foreach (var file in Directory.GetFiles(localFamilyDir, "*.rfa"))
                        {
                            downloaded.Add(Path.GetFileNameWithoutExtension(file));
                        }
                    }

                    if (Directory.Exists(tempFamilyDir))
                    {
                        foreach (var file in Directory.GetFiles(tempFamilyDir, "*.rfa"))
                        {
                            downloaded.Add(Path.GetFileNameWithoutExtension(file));
                        }
                    }

                    string jsonArray = JsonSerializer.Serialize(downloaded);
                    await webView.CoreWebView2.ExecuteScriptAsync($"if(window.updateDownloadedFamilies) window.updateDownloadedFamilies({jsonArray});");
                }
                else if (command == "GetProjectFamilies")
                {
                    // Obtener lista de familias cargadas en el proyecto actual mediante ExternalEvent
                    if (_getProjectFamiliesEvent != null)
                    {
                        // The result does not come back here. Revit later calls the callback
                        // passed to the GetProjectFamiliesHandler constructor, and that callback
                        // pushes the list to the page.
                        _getProjectFamiliesEvent.Raise();
                    }
                }
                else if (command == "DragStart")
                {
                    string familyName = root.GetProperty("name").GetString();
                    string localFamilyDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelleVel", "Families");
                    // Resolves the same sanitized path that InsertFamily writes to, and falls back
                    // to the temp folder when that file is missing. Calling GetSafeLocalFilePath
                    // for the temp location creates that folder as a side effect. If neither file
                    // exists, the drag is silently skipped.
                    string filePath = GetSafeLocalFilePath(localFamilyDir, familyName, ".rfa");

                    if (!File.Exists(filePath))
                    {
                        string tempFamilyDir = Path.Combine(Path.GetTempPath(), "BelleVel");
                        string tempPath = GetSafeLocalFilePath(tempFamilyDir, familyName, ".rfa");
                        if (File.Exists(tempPath))
                        {
                            filePath = tempPath;
                        }
                    }

                    if (!File.Exists(filePath)) return;

                    // DoDragDrop runs a modal loop until the user drops or cancels. It is started
                    // on the dispatcher with the WebView as the drag source, offering the file
                    // path as a file drop so Revit can accept it as a copy.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        DataObject data = new DataObject(DataFormats.FileDrop, new string[] { filePath });
                        DragDrop.DoDragDrop(webView, data, DragDropEffects.Copy);
                    });
                }
                else if (command == "TriggerUpdate")
                {
                    try
                    {
                        string tempUpdateDir = Path.Combine(Path.GetTempPath(), "BelleVel_Updates");
                        if (!Directory.Exists(tempUpdateDir)) Directory.CreateDirectory(tempUpdateDir);

                        string psPath = Path.Combine(tempUpdateDir, "update.ps1");

                        // Descargar el script de actualización y ejecutarlo con PowerShell
                        byte[] scriptBytes = await s_httpClient.GetByteArrayAsync("https://updates-bucket.example/installers/update.ps1");
                        await File.WriteAllBytesAsync(psPath, scriptBytes);

                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
                        {
                            FileName = "powershell.exe",
                            Arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{psPath}\"",
                            UseShellExecute = true
                        });
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error iniciando el actualizador:\n{ex.Message}", "BIMkitz Actualizador");
                    }
                }
                else if (command == "CreateMaterial")
                {
                    string materialName = root.GetProperty("name").GetString();
                    // Only "name" is required. A missing category defaults to "Generico", and a
                    // missing map URL stays null. IsAuthorizedDownloadUrl rejects a null URL, so
                    // that map's path also stays null when it reaches the handler.
                    string category = root.TryGetProperty("category", out var catEl) ? catEl.GetString() : "Generico";
                    
                    string diffuseUrl = root.TryGetProperty("diffuseUrl", out var diffEl) ? diffEl.GetString() : null;
                    string normalUrl = root.TryGetProperty("normalUrl", out var normEl) ? normEl.GetString() : null;
                    string roughUrl = root.TryGetProperty("roughnessUrl", out var rghEl) ? rghEl.GetString() : null;

                    // The material folder name is sanitized in the same way as file names, with a
                    // "Material_" GUID fallback for blank input. The unsanitized materialName is
                    // still what the handler receives as the Revit material name.
                    string safeMaterialName = Path.GetFileName(string.Join("_", (materialName ?? "").Split(Path.GetInvalidFileNameChars())));
                    if (string.IsNullOrWhiteSpace(safeMaterialName))
                    {
                        safeMaterialName = "Material_" + Guid.NewGuid().ToString("N");
                    }
                    string matBaseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelleVel", "Textures");
                    string matFolder = Path.Combine(matBaseDir, safeMaterialName);

                    string fullMatFolder = Path.GetFullPath(matFolder);
                    string fullMatBaseDir = Path.GetFullPath(matBaseDir);
                    // Repeats GetSafeLocalFilePath's prefix check for a folder rather than a file.
                    // The folder is created only after the check passes.
                    if (!fullMatFolder.StartsWith(fullMatBaseDir, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new System.Security.SecurityException("Escape de directorio de texturas detectado.");
                    }

                    if (!Directory.Exists(matFolder)) Directory.CreateDirectory(matFolder);

                    string diffusePath = null;
                    // Each map is stored under a fixed file name inside the material folder. An
                    // existing file is reused without a request. GetAsync buffers the whole body
                    // before the copy, and a non-success status writes nothing.
                    if (IsAuthorizedDownloadUrl(diffuseUrl, out var parsedDiffuseUri)) 
                    {
                        diffusePath = Path.Combine(matFolder, "diffuse_1k.jpg");
                        if (!File.Exists(diffusePath)) 
                        {
                            var res = await s_httpClient.GetAsync(parsedDiffuseUri);
                            if (res.IsSuccessStatusCode)
                            {
                                using (var fs = new FileStream(diffusePath, FileMode.Create, FileAccess.Write, FileShare.None))
                                    await res.Content.CopyToAsync(fs);
                            }
                        }
                    }

                    string normalPath = null;
                    if (IsAuthorizedDownloadUrl(normalUrl, out var parsedNormalUri))
                    {
                        normalPath = Path.Combine(matFolder, "normal_dx_1k.jpg");
                        if (!File.Exists(normalPath))
                        {
                            var res = await s_httpClient.GetAsync(parsedNormalUri);
                            if (res.IsSuccessStatusCode)
                            {
                                using (var fs = new FileStream(normalPath, FileMode.Create, FileAccess.Write, FileShare.None))
                                    await res.Content.CopyToAsync(fs);
                            }
                        }
                    }

                    string roughPath = null;
                    if (IsAuthorizedDownloadUrl(roughUrl, out var parsedRoughUri))
                    {
                        roughPath = Path.Combine(matFolder, "roughness_1k.jpg");
                        if (!File.Exists(roughPath))
                        {
                            var res = await s_httpClient.GetAsync(parsedRoughUri);
                            if (res.IsSuccessStatusCode)
                            {
                                using (var fs = new FileStream(roughPath, FileMode.Create, FileAccess.Write, FileShare.None))
                                    await res.Content.CopyToAsync(fs);
                            }
                        }
                    }

                    // The handler properties are set only after all three downloads have been
                    // awaited, so Revit never runs with files that are still being written.
                    _createMaterialHandler.MaterialName = materialName;
                    _createMaterialHandler.Category = category;
                    _createMaterialHandler.DiffusePath = diffusePath;
                    _createMaterialHandler.NormalPath = normalPath;
                    _createMaterialHandler.RoughnessPath = roughPath;
                    
                    // Lanzar el event externo a Revit para la creación del material nativo
                    if (_createMaterialEvent != null)
                    {
                        _createMaterialEvent.Raise();
                    }
                }
                else if (command == "DownloadTextureMaps")
                {
                    // Shares the material-folder rules of CreateMaterial but never raises a Revit
                    // event; it downloads the maps and then opens the folder in Explorer.
                    string materialName = root.GetProperty("name").GetString();

                    string safeMaterialName = Path.GetFileName(string.Join("_", (materialName ?? "").Split(Path.GetInvalidFileNameChars())));
                    if (string.IsNullOrWhiteSpace(safeMaterialName))
                    {
                        safeMaterialName = "Material_" + Guid.NewGuid().ToString("N");
                    }
                    string matBaseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelleVel", "Textures");
                    string matFolder = Path.Combine(matBaseDir, safeMaterialName);

                    string fullMatFolder = Path.GetFullPath(matFolder);
                    string fullMatBaseDir = Path.GetFullPath(matBaseDir);
                    if (!fullMatFolder.StartsWith(fullMatBaseDir, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new System.Security.SecurityException("Escape de directorio de texturas detectado.");
                    }

                    if (!Directory.Exists(matFolder)) Directory.CreateDirectory(matFolder);

                    if (root.TryGetProperty("maps", out var mapsEl))
                    {
                        foreach (var map in mapsEl.EnumerateObject())
                        {
                            // "maps" is read as an object of name/URL pairs. A value that is not a
                            // string makes GetString throw outside the per-map try, which aborts
                            // the whole command. An unauthorized URL skips only its own map.
                            if (!IsAuthorizedDownloadUrl(map.Value.GetString(), out var parsedMapUri)) continue;

                            // The map name is sanitized and given a fixed suffix, so a "normal"
                            // entry is saved as "normal_1k.jpg". A failure on one map is swallowed
                            // so the remaining maps are still fetched.
                            string fileName = string.Join("_", map.Name.Split(Path.GetInvalidFileNameChars())) + "_1k.jpg";
                            string localPath = Path.Combine(matFolder, fileName);

                            if (!File.Exists(localPath))
                            {
                                try 
                                {
                                    var res = await s_httpClient.GetAsync(parsedMapUri);
                                    if (res.IsSuccessStatusCode)
                                    {
                                        using (var fs = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None))
                                            await res.Content.CopyToAsync(fs);
                                    }
                                } 
                                catch {}
                            }
                        }
                    }

                    try
                    {
                        // The path is quoted so Explorer receives a folder path that contains
                        // spaces as one argument. A launch failure is ignored.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
                        {
                            FileName = "explorer.exe",
                            Arguments = $"\"{matFolder}\"",
                            UseShellExecute = true
                        });
                    }
                    catch {}
                }
                else if (command == "LoadHatchPattern")
                {
                    // Cargar patrón de trama de forma nativa en Autodesk Revit (External Event)
                    string patName = root.GetProperty("name").GetString();
                    string downloadUrl = root.GetProperty("url").GetString();
                    // "tipo" is optional and defaults to "MODEL". The handler receives it as the
                    // pattern's target type.
                    string patternType = root.TryGetProperty("tipo", out var tipoEl) ? tipoEl.GetString() : "MODEL";

                    // The URL is checked before the hatch folder is created or any file is
                    // written.
                    if (!IsAuthorizedDownloadUrl(downloadUrl, out var parsedUrl))
                    {
                        MessageBox.Show("Descarga de patrón bloqueada: Dominio no autorizado.", "BelleVel Seguridad");
                        return;
                    }

                    string localHatchDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelleVel", "Hatch");
                    // The pattern file is named after the sanitized pattern name in the hatch
                    // folder, so a later request with the same name reuses the cached .pat file
                    // without a request.
                    string patFilePath = GetSafeLocalFilePath(localHatchDir, patName, ".pat");

                    // Descargar archivo .pat si no existe localmente en caché local
                    if (!File.Exists(patFilePath))
                    {
                        var response = await s_httpClient.GetAsync(parsedUrl);
                        if (response.IsSuccessStatusCode)
                        {
                            using (var fs = new FileStream(patFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                await response.Content.CopyToAsync(fs);
                            }
                        }
                    }

                    // The handler gets the original pattern name, while the file path uses the
                    // sanitized form.
                    _loadHatchPatternHandler.PatternName = patName;
                    _loadHatchPatternHandler.PatFilePath = patFilePath;
                    _loadHatchPatternHandler.TargetType = patternType;

                    if (_loadHatchPatternEvent != null)
                    {
                        _loadHatchPatternEvent.Raise();
                    }
                }
                else if (command == "CreateTitleBlock")
                {
                    // A missing or non-object "spec" makes the command return silently, with no
                    // message to the page.
                    if (!root.TryGetProperty("spec", out var specEl) || specEl.ValueKind != JsonValueKind.Object) return;

                    string specJson = specEl.GetRawText();
                    // The check runs on the raw JSON text, including any embedded logo data. It
                    // happens before any folder, logo file or handler property is written.
                    if (specJson.Length > 6_291_456)
                    {
                        MessageBox.Show("El membrete es demasiado pesado (¿logo muy grande?).", "BIMkitz Láminas");
                        return;
                    }

                    // A JSON null name gives null here, and a blank or null name then falls back
                    // to the default name below. A real name is trimmed before it is sanitized
                    // into the .rfa file name.
                    string requestedName = specEl.TryGetProperty("name", out var nameEl) ? nameEl.GetString() : "Membrete BIMkitz";

                    string titleBlockDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "BelleVel",
                        "Membretes");
                    string outputPath = GetSafeLocalFilePath(
                        titleBlockDir,
                        string.IsNullOrWhiteSpace(requestedName) ? "Membrete BIMkitz" : requestedName.Trim(),
                        ".rfa");

                    string logoPath = null;
                    if (specEl.TryGetProperty("logo", out var logoEl) &&
                        logoEl.ValueKind == JsonValueKind.Object &&
                        logoEl.TryGetProperty("dataUrl", out var dataUrlEl))
                    {
                        // Only a data URL declaring png or jpeg with a body limited to base64
                        // characters matches. Malformed padding can still make FromBase64String
                        // throw into the outer catch.
                        var match = System.Text.RegularExpressions.Regex.Match(
                            dataUrlEl.GetString() ?? "",
                            "^data:image/(png|jpeg);base64,([A-Za-z0-9+/=]+)$");
                        if (match.Success)
                        {
                            byte[] logoBytes = Convert.FromBase64String(match.Groups[2].Value);
                            // The leading bytes are compared with the fixed values the code
                            // associates with each format. The extension comes from this byte
                            // check, not from the declared type. Data that matches neither leaves
                            // logoPath null, so the title block is created without a logo.
                            bool isPng = logoBytes.Length > 8 &&
                                logoBytes[0] == 0x89 && logoBytes[1] == 0x50 &&
                                logoBytes[2] == 0x4E && logoBytes[3] == 0x47;
                            bool isJpeg = logoBytes.Length > 3 &&
                                logoBytes[0] == 0xFF && logoBytes[1] == 0xD8 &&
                                logoBytes[2] == 0xFF;
                            if (isPng || isJpeg)
                            {
                                // Every logo gets a fresh GUID-based name in the title-block
                                // folder, so earlier logos are never overwritten.
                                logoPath = GetSafeLocalFilePath(
                                    titleBlockDir,
                                    "_logo_" + Guid.NewGuid().ToString("N"),
                                    isPng ? ".png" : ".jpg");
                                File.WriteAllBytes(logoPath, logoBytes);
                            }
                        }
                    }

                    string assemblyDir = Path.GetDirectoryName(typeof(MainDockablePane).Assembly.Location);
                    _createTitleBlockHandler.SpecJson = specJson;
                    _createTitleBlockHandler.OutputPath = outputPath;
                    _createTitleBlockHandler.LogoPath = logoPath;
                    _createTitleBlockHandler.SeedPath = Path.Combine(assemblyDir, "Resources", "BIMkitz_Etiquetas_Membrete.rfa");
                    // The seed family is expected in a Resources folder next to this assembly. A
                    // sheet is created unless "createSheet" is exactly the JSON value false; a
                    // missing value, true, or any other value counts as true.
                    _createTitleBlockHandler.CreateSheet = !(root.TryGetProperty("createSheet", out var sheetEl) && sheetEl.ValueKind == JsonValueKind.False);

                    if (_createTitleBlockEvent != null) _createTitleBlockEvent.Raise();
                }
                else if (command == "OpenHatchFolder")
                {
                    string localHatchDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelleVel", "Hatch");
                    // The hatch folder is created first so that Explorer always opens an existing
                    // folder, even before any pattern has been downloaded.
                    if (!Directory.Exists(localHatchDir)) Directory.CreateDirectory(localHatchDir);

                    try
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
                        {
                            FileName = "explorer.exe",
                            Arguments = $"\"{localHatchDir}\"",
                            UseShellExecute = true
                        });
                    }
                    catch { }
                }
                else if (command == "OpenExternalUrl")
                {
                    // Secure external navigation launcher in the system browser (blocks Chromium persistence & logout)
                    string urlStr = root.TryGetProperty("url", out var urlEl) ? urlEl.GetString() : null;
                    // Uses the same list as NewWindowRequested. A URL that is not on the list, or
                    // a launch that fails, is dropped without any message to the page.
                    if (IsAllowedExternalUrl(urlStr, out var uri))
                    {
                        try
                        {
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = uri.AbsoluteUri,
                                UseShellExecute = true
                            });
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error procesando mensaje web:\n{ex.Message}", "BelleVel Error");
            }
        }

        private void StartGoogleBrowserLogin()
        {
            // Any earlier listener and its token are torn down first, so at most one login
            // listener is held in the fields at a time.
            StopGoogleAuthListener();

            try
            {
                // Find an available free port dynamically
                int port = 0;
                // Binding to port 0 lets the system pick a free loopback port, which is read and
                // then released for HttpListener to claim. If another process takes the port in
                // between, HttpListener.Start throws and the catch at the end shows a MessageBox.
                using (var tempListener = new TcpListener(IPAddress.Loopback, 0))
                {
                    tempListener.Start();
                    port = ((IPEndPoint)tempListener.LocalEndpoint).Port;
                    tempListener.Stop();
                }

                // state is 32 random hex digits. A GET request is accepted only if it returns this
                // exact value. The redirect prefix ends in "/" because HttpListener requires
                // prefixes to end that way.
                string state = Guid.NewGuid().ToString("N");
                string redirectUri = $"http://127.0.0.1:{port}/";

                _authListener = new HttpListener();
                _authListener.Prefixes.Add(redirectUri);
                _authListener.Start();

                // Start listening asynchronously in the background
                _authCts = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(5));

                // Start auth in the user's default web browser
                string authUrl = $"https://assetportal.example/auth-addin.html?port={port}&state={state}";
                // Opens the portal's login page in the default browser, passing the listener's
                // port and the state value in the query string.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = authUrl,
                    UseShellExecute = true
                });

                // Capture local references to avoid race conditions if the user cancels/restarts login while awaiting
                var listener = _authListener;
                var cts = _authCts;

                // The loop runs on the thread pool and handles one request per pass. It ends on
                // success, cancellation, the five-minute wait, or a stopped listener, and the
                // finally block always calls StopGoogleAuthListener.
                Task.Run(async () =>
                {
                    try
                    {
                        while (listener != null && listener.IsListening && !cts.IsCancellationRequested)
                        {
                            var contextTask = listener.GetContextAsync();
                            // The delay shares the cancellation token, so cancelling the token
                            // completes the delay task as cancelled and WhenAny returns it. The
                            // loop then breaks, and the pending GetContextAsync call ends when the
                            // listener is stopped.
                            if (await Task.WhenAny(contextTask, Task.Delay(TimeSpan.FromMinutes(5), cts.Token)) != contextTask)
                            {
                                break; // Timeout or cancellation requested
                            }

                            var context = await contextTask;
                            var req = context.Request;
                            var res = context.Response;

                            // Security Hardening: Validar Private Network Access (PNA) y Headers CORS
                            res.AddHeader("Access-Control-Allow-Origin", "https://assetportal.example");
                            res.AddHeader("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                            res.AddHeader("Access-Control-Allow-Headers", "Content-Type");
                            res.AddHeader("Access-Control-Allow-Private-Network", "true");

                            if (req.HttpMethod == "OPTIONS")
                            {
                                // A preflight is answered with 204 and closed, and the loop goes
                                // back to waiting for the actual request.
                                res.StatusCode = (int)HttpStatusCode.NoContent;
                                res.Close();
                                continue;
                            }

                            // Validar estrictamente el Origen y Referer de la solicitud para evitar ataques CSRF desde pestañas arbitrarias
                            string origin = req.Headers["Origin"];
                            string referer = req.Headers["Referer"];
                            // A request without Origin or Referer headers passes these checks. A
                            // header that is present must equal the portal origin or start with
                            // the portal root, otherwise the request gets 403.
                            if (!string.IsNullOrEmpty(origin) && !origin.Equals("https://assetportal.example", StringComparison.OrdinalIgnoreCase))
                            {
                                res.StatusCode = (int)HttpStatusCode.Forbidden;
                                res.Close();
                                continue;
                            }
                            if (!string.IsNullOrEmpty(referer) && !referer.StartsWith("https://assetportal.example/", StringComparison.OrdinalIgnoreCase))
                            {
                                res.StatusCode = (int)HttpStatusCode.Forbidden;
                                res.Close();
                                continue;
                            }

                            string tokenPayload = null;

                            // A POST body is read as text using the request's declared encoding. A
                            // GET request provides a payload only when its query state matches and
                            // a token is present; every other method falls through to 400.
                            if (req.HttpMethod == "POST")
                            {
                                using (var reader = new StreamReader(req.InputStream, req.ContentEncoding))
                                {
                                    tokenPayload = await reader.ReadToEndAsync();
                                }
                            }
                            else if (req.HttpMethod == "GET")
                            {
                                string receivedState = req.QueryString["state"];
                                string token = req.QueryString["token"];

                                if (receivedState == state && !string.IsNullOrEmpty(token))
                                {
                                    tokenPayload = token;
                                }
                            }

                            if (!string.IsNullOrEmpty(tokenPayload))
                            {
                                // Parse JSON payload containing access_token and refresh_token
                                string accessToken = null;
                                string refreshToken = null;
                                bool isValidPayload = false;

                                try
                                {
                                    using var tokenDoc = JsonDocument.Parse(tokenPayload);
                                    var tokenRoot = tokenDoc.RootElement;

                                    string receivedState = tokenRoot.TryGetProperty("state", out var stateProp) ? stateProp.GetString() : null;
                                    // A POST payload must contain a "state" field equal to the
                                    // generated one. A GET has already matched state in the query,
                                    // so the token value itself must be JSON with both token
                                    // fields. Both tokens must be non-empty, and invalid JSON just
                                    // leaves the payload rejected.
                                    if (receivedState == state || req.HttpMethod == "GET")
                                    {
                                        if (tokenRoot.TryGetProperty("access_token", out var atProp)) accessToken = atProp.GetString();
                                        if (tokenRoot.TryGetProperty("refresh_token", out var rtProp)) refreshToken = rtProp.GetString();

                                        isValidPayload = !string.IsNullOrEmpty(accessToken) && !string.IsNullOrEmpty(refreshToken);
                                    }
                                }
                                catch { }

                                if (isValidPayload)
                                {
                                    // Send success response
                                    string successHtml = @"<!DOCTYPE html><html lang=""es""><head><meta charset=""UTF-8""><title>BIMkitz - Autenticado</title><link rel=""preconnect"" href=""https://fonts.googleapis.com""><link rel=""preconnect"" href=""https://fonts.gstatic.com"" crossorigin><link href=""https://fonts.googleapis.com/css2?family=Plus+Jakarta+Sans:wght@600;700;800&family=Inter:wght@400;500;600&display=swap"" rel=""stylesheet""><style>body{font-family:'Inter',system-ui,-apple-system,sans-serif;background:#f8f9ff;background-image:radial-gradient(circle at 50% 0%,rgba(253,108,34,.06) 0%,transparent 60%);color:#001026;display:flex;align-items:center;justify-content:center;min-height:100vh;margin:0;padding:20px;box-sizing:border-box}.card{background:#ffffff;border:1px solid #dce9ff;border-radius:24px;padding:40px 30px;text-align:center;max-width:420px;width:100%;box-shadow:0 16px 40px -8px rgba(11,37,69,0.09)}.icon{width:64px;height:64px;background:#ecfdf5;border:2px solid #10b981;border-radius:50%;display:flex;align-items:center;justify-content:center;margin:0 auto 20px;font-size:30px;color:#10b981}h1{font-family:'Plus Jakarta Sans',sans-serif;font-size:22px;font-weight:800;color:#001026;margin:0 0 10px}p{font-size:14px;color:#44474e;line-height:1.5;margin:0 0 24px}.pill{display:inline-block;background:#ecfdf5;color:#065f46;border:1px solid #a7f3d0;padding:6px 14px;border-radius:999px;font-size:12px;font-weight:700}</style></head><body><div class=""card""><div class=""icon"">✓</div><h1>¡Conexión Exitosa con Revit!</h1><p>Tu cuenta ha sido vinculada al add-in de BIMkitz.<br><br>Ya puedes cerrar esta pestaña y regresar a Revit.</p><div class=""pill"">● Conectado a Revit</div></div><script>setTimeout(function(){ window.close(); }, 3500);</script></body></html>";
                                    // The HTML is encoded as UTF-8 with an explicit length and the
                                    // response is closed before the page is notified, so the
                                    // browser shows the confirmation even if notifying the page
                                    // fails.
                                    byte[] buffer = Encoding.UTF8.GetBytes(successHtml);
                                    res.ContentType = "text/html; charset=utf-8";
                                    res.ContentLength64 = buffer.Length;
                                    res.StatusCode = (int)HttpStatusCode.OK;
                                    await res.OutputStream.WriteAsync(buffer, 0, buffer.Length);
                                    res.Close();

                                    // Notify the UI thread
                                    await Application.Current.Dispatcher.InvokeAsync(async () =>
                                    {
                                        if (webView != null && webView.CoreWebView2 != null)
                                        {
                                            string jsonPayload = JsonSerializer.Serialize(new { accessToken = accessToken, refreshToken = refreshToken });
                                            await webView.CoreWebView2.ExecuteScriptAsync($"if(window.handleExternalLoginSuccess) window.handleExternalLoginSuccess({jsonPayload});");
                                        }
                                    });

                                    // Stop listener after success
                                    break;
                                }
                            }

                            // Default fallback for invalid requests
                            res.StatusCode = (int)HttpStatusCode.BadRequest;
                            res.Close();
                        }
                    }
                    catch (Exception) { }
                    finally
                    {
                        StopGoogleAuthListener();
                    }
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error iniciando autenticación en navegador:\n{ex.Message}", "BIMkitz Autenticación");
            }
        }

        /// <summary>
        /// Safe to call repeatedly: each field is checked, released and cleared, so a second call
        /// does nothing. The token is cancelled before the listener stops so the background delay
        /// ends at once. It is called before each new login, by the cancel command, on Unloaded and
        /// from the loop's finally block, and every exception here is swallowed.
        /// </summary>
        private void StopGoogleAuthListener()
        {
            try
            {
                if (_authCts != null)
                {
                    _authCts.Cancel();
                    _authCts.Dispose();
                    _authCts = null;
                }
                if (_authListener != null)
                {
                    if (_authListener.IsListening)
                    {
                        _authListener.Stop();
                    }
                    _authListener.Close();
                    _authListener = null;
                }
            }
            catch { }
        }
    }
}

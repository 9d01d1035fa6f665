/*
 * Reads route files whose first line starts with "uTank2 NAV", builds a list of waypoints each
 * linked to the one read before it, and draws the route in the game world as thin coloured boxes
 * stretched between consecutive waypoints through the Decal 3D service. NavVisualization owns at
 * most one NavRoute at a time: it works out a profiles directory from settings, then the registry,
 * then a fixed default path, lists the route files there, loads one by name, and shows or hides
 * its lines according to an enabled flag. Loading and drawing are separate steps: LoadFromFile
 * fills the waypoint list, Show builds the 3D objects, and Hide or Dispose removes them again.
 * RouteChanged is raised at the end of every LoadRoute call that does not throw, whether or not
 * the load succeeded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Decal.Adapter;
using Decal.Adapter.Wrappers;

namespace MosswartMassacre
{
    /// <summary>
    /// One position read from a route file; Previous is the waypoint read just before it in the
    /// same file and is null for the first one, and Type is the number that decides how many extra
    /// lines follow the record.
    /// </summary>
    public class NavWaypoint
    {
        public double NS { get; set; }
        public double EW { get; set; }
        public double Z { get; set; }
        public int Type { get; set; }
        public NavWaypoint Previous { get; set; }
    }

    /// <summary>
    /// Holds one file's waypoints and the 3D objects drawn for them; lineObjects is filled only by
    /// Show and emptied by Hide, LoadFromFile and Dispose.
    /// </summary>
    public class NavRoute : IDisposable
    {
        public string FilePath { get; private set; }
        public string FileName => Path.GetFileNameWithoutExtension(FilePath);
        /// <summary>
        /// Changed only by Show and Hide; LoadFromFile and Dispose clear the drawn objects without
        /// resetting this flag.
        /// </summary>
        public bool IsVisible { get; private set; } = false;
        public int WaypointCount => waypoints.Count;
        
        private List<NavWaypoint> waypoints = new List<NavWaypoint>();
        private List<D3DObj> lineObjects = new List<D3DObj>();
        private bool disposed = false;
        /// <summary>
        /// Applied to every segment box through ToArgb.
        /// </summary>
        private Color routeColor;

        public NavRoute(string filePath, Color color)
        {
            FilePath = filePath;
            routeColor = color;
        }

        /// <summary>
        /// Returns true when at least one waypoint was read, and also for route type 3, which
        /// leaves the list empty. Each failure is reported to chat. A bad record partway through
        /// stops reading, but the waypoints read before it are kept and the load still counts as a
        /// success.
        /// </summary>
        public bool LoadFromFile()
        {
            try
            {
                // Drops the lines and waypoints from any earlier load, so calling this twice
                // replaces the route instead of appending to it.
                ClearRoute();
                waypoints.Clear();

                if (!File.Exists(FilePath))
                {
                    PluginCore.WriteToChat($"Nav file not found: {FilePath}");
                    return false;
                }

                PluginCore.WriteToChat($"Navigation: Loading {FileName}...");

                using (StreamReader sr = File.OpenText(FilePath))
                {
                    // Read and validate header
                    string header = sr.ReadLine();
                    if (string.IsNullOrEmpty(header) || !header.StartsWith("uTank2 NAV"))
                    {
                        PluginCore.WriteToChat($"Navigation: Invalid file format - {FileName}");
                        return false;
                    }

                    // Read route type
                    string routeTypeStr = sr.ReadLine();
                    if (string.IsNullOrEmpty(routeTypeStr) || !int.TryParse(routeTypeStr.Trim(), out int routeType))
                    {
                        PluginCore.WriteToChat($"Navigation: Failed to parse route type - {FileName}");
                        return false;
                    }

                    // Report unknown route types
                    if (routeType < 0 || routeType > 4)
                    {
                        PluginCore.WriteToChat($"Navigation: Unknown route type {routeType} in {FileName}");
                    }
                    
                    // A type 3 file holds a target name line and a target ID line and no
                    // waypoints. Returning true keeps the route loaded with zero waypoints, so
                    // HasRouteLoaded stays false and Show reports that there is nothing to draw. A
                    // file that ends straight after the name line is rejected.
                    if (routeType == 3) // Target route type
                    {
                        if (sr.EndOfStream)
                        {
                            PluginCore.WriteToChat($"Navigation: Target route file is empty - {FileName}");
                            return false;
                        }

                        string targetName = sr.ReadLine();
                        if (sr.EndOfStream)
                        {
                            PluginCore.WriteToChat($"Navigation: Target route missing target ID - {FileName}");
                            return false;
                        }

                        sr.ReadLine(); // target ID
                        PluginCore.WriteToChat($"Navigation: Target route '{targetName}' cannot be visualized");
                        return true; // File loads but we can't show it
                    }

                    // Read waypoint count
                    string waypointCountStr = sr.ReadLine();
                    if (string.IsNullOrEmpty(waypointCountStr) || !int.TryParse(waypointCountStr.Trim(), out int sumOfWaypoints))
                    {
                        PluginCore.WriteToChat($"Navigation: Failed to parse waypoint count - {FileName}");
                        return false;
                    }

                    // The declared count must be between 1 and 10000; for example "0" or "20000"
                    // rejects the whole file before any waypoint is read.
                    if (sumOfWaypoints <= 0 || sumOfWaypoints > 10000)
                    {
                        PluginCore.WriteToChat($"Navigation: Invalid waypoint count {sumOfWaypoints} - {FileName}");
                        return false;
                    }

                    NavWaypoint previousWaypoint = null;
                    // The loop below stops at the declared count or at end of file. A file that
                    // declares 50 waypoints but holds 30 loads 30 and still succeeds.
                    int waypointsLoaded = 0;

                    // Read waypoints one at a time
                    while (!sr.EndOfStream && waypointsLoaded < sumOfWaypoints)
                    {
                        // Read waypoint type
                        string typeStr = sr.ReadLine();
                        // Each record is a type line, then EW, NS, Z and one more line, then the
                        // type-specific lines that SkipWaypointData consumes.
                        if (string.IsNullOrEmpty(typeStr) || !int.TryParse(typeStr.Trim(), out int waypointType))
                        {
                            PluginCore.WriteToChat($"Navigation: Failed to parse waypoint {waypointsLoaded + 1} in {FileName}");
                            break;
                        }
                        
                        // Read coordinates
                        string ewStr = sr.ReadLine();
                        // EW comes before NS in the file. The fifth line, extraStr, is only
                        // checked for being non-empty; its value is never used.
                        string nsStr = sr.ReadLine();  
                        string zStr = sr.ReadLine();
                        string extraStr = sr.ReadLine();

                        // A blank or missing line here ends loading but keeps the waypoints before
                        // it.
                        if (string.IsNullOrEmpty(ewStr) || string.IsNullOrEmpty(nsStr) || string.IsNullOrEmpty(zStr) || string.IsNullOrEmpty(extraStr))
                        {
                            PluginCore.WriteToChat($"Navigation: Missing coordinates at waypoint {waypointsLoaded + 1} in {FileName}");
                            break;
                        }

                        // Nav files always write coordinates with a dot, whatever the system's
                        // locale, so they are parsed with the invariant culture.
                        if (!double.TryParse(ewStr.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double ew) || 
                            !double.TryParse(nsStr.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double ns) || 
                            !double.TryParse(zStr.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double z))
                        {
                            PluginCore.WriteToChat($"Navigation: Invalid coordinates at waypoint {waypointsLoaded + 1} in {FileName}");
                            break;
                        }

                        // Create waypoint
                        var waypoint = new NavWaypoint
                        {
                            NS = ns,
                            EW = ew,
                            Z = z,
                            Type = waypointType,
                            Previous = previousWaypoint
                        };

                        // The waypoint is stored before its trailing data is skipped, so it stays
                        // in the route even if skipping fails.
                        waypoints.Add(waypoint);
                        previousWaypoint = waypoint;
                        waypointsLoaded++;

                        // Skip waypoint type-specific data (but don't count it in our loop)
                        if (!SkipWaypointData(sr, waypointType))
                        {
                            // waypointsLoaded has already been incremented, so it is the number of
                            // the waypoint that failed.
                            PluginCore.WriteToChat($"Navigation: Failed to parse waypoint {waypointsLoaded} data in {FileName}");
                            break;
                        }
                    }


                    if (waypoints.Count > 0)
                    {
                        PluginCore.WriteToChat($"Navigation: Loaded {FileName} ({waypoints.Count} waypoints)");
                    }
                    else
                    {
                        PluginCore.WriteToChat($"Navigation: No valid waypoints found in {FileName}");
                    }

                    // A type 3 route never reaches this point; here success simply means at least
                    // one waypoint was added.
                    return waypoints.Count > 0;
                }
            }
            catch (Exception ex)
            {
                // Waypoints added before the exception stay in the list, but the false result
                // makes LoadRoute dispose the route.
                PluginCore.WriteToChat($"Navigation: Error loading {FileName} - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Consumes the fixed number of trailing lines for each waypoint type: six for types 1, 6
        /// and 7, one for types 2, 3 and 4, two for type 5 and three for type 9. It returns false
        /// only if ReadLine throws. Reading past the end returns null without an error, so a
        /// truncated file is not detected here and instead ends the main loop.
        /// </summary>
        private bool SkipWaypointData(StreamReader sr, int waypointType)
        {
            try
            {
                switch (waypointType)
                {
                    case 1: // 6 lines
                        sr.ReadLine();
                        sr.ReadLine();
                        sr.ReadLine();
                        sr.ReadLine();
                        sr.ReadLine();
                        sr.ReadLine();
                        break;
                    case 2: // 1 line
                        sr.ReadLine();
                        break;
                    case 3: // 1 line
                        sr.ReadLine();
                        break;
                    case 4: // 1 line
                        sr.ReadLine();
                        break;
                    case 5: // 2 lines
                        sr.ReadLine();
                        sr.ReadLine();
                        break;
                    case 6: // 6 lines
                        sr.ReadLine();
                        sr.ReadLine();
                        sr.ReadLine();
                        sr.ReadLine();
                        sr.ReadLine();
                        sr.ReadLine();
                        break;
                    case 7: // 6 lines
                        sr.ReadLine();
                        sr.ReadLine();
                        sr.ReadLine();
                        sr.ReadLine();
                        sr.ReadLine();
                        sr.ReadLine();
                        break;
                    case 9: // 3 lines
                        sr.ReadLine();
                        sr.ReadLine();
                        sr.ReadLine();
                        break;
                    // Type 0 and any type not listed, such as 8, skip nothing. Any extra lines
                    // such a type has would be read as the next waypoint's type line.
                    case 0: // 0 lines (position only)
                    default:
                        break; // No additional data to skip
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Does nothing when already visible or when there are no waypoints. IsVisible is set even
        /// if CreateLineObjects drew nothing, for example when the 3D service is unavailable.
        /// </summary>
        public void Show()
        {
            if (IsVisible) return;

            if (waypoints.Count == 0)
            {
                PluginCore.WriteToChat($"Navigation: No waypoints to visualize in {FileName}");
                return;
            }

            CreateLineObjects();
            IsVisible = true;
            PluginCore.WriteToChat($"Navigation: Showing {FileName} ({waypoints.Count} waypoints)");
        }

        /// <summary>
        /// Removes the drawn objects but keeps the waypoints, so a later Show rebuilds the same
        /// lines.
        /// </summary>
        public void Hide()
        {
            if (!IsVisible) return;

            ClearRoute();
            IsVisible = false;
            PluginCore.WriteToChat($"Navigation: Hidden {FileName}");
        }

        /// <summary>
        /// Segment i joins waypoints[i - 1] and waypoints[i], and at most 500 are drawn, which
        /// covers the first 501 waypoints. With 1200 waypoints maxSegments is min(1199, 500) = 500,
        /// and chat shows "showing 500 of 1199 segments". With a single waypoint maxSegments is 0,
        /// so nothing is drawn. The one-millisecond sleep runs every 50 segments, ten times for a
        /// full 500.
        /// </summary>
        private void CreateLineObjects()
        {
            try
            {
                if (CoreManager.Current?.D3DService == null)
                {
                    PluginCore.WriteToChat("Navigation: 3D service unavailable");
                    return;
                }

                // Limit waypoints for large files to maintain FPS
                int maxSegments = Math.Min(waypoints.Count - 1, 500); // Max 500 segments for large files
                int linesCreated = 0;

                for (int i = 1; i <= maxSegments; i++)
                {
                    var current = waypoints[i];
                    var previous = waypoints[i - 1];

                    if (CreateLineBetweenWaypoints(previous, current))
                    {
                        linesCreated++;
                    }

                    // Yield briefly on large routes
                    if (i % 50 == 0) // Every 50 segments
                    {
                        Thread.Sleep(1); // Brief yield
                    }
                }

                // With exactly 501 waypoints all 500 segments are drawn, so the message appears
                // only when some were left out.
                if (waypoints.Count > 501)
                {
                    PluginCore.WriteToChat($"Navigation: Large route - showing {maxSegments} of {waypoints.Count - 1} segments");
                }
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat($"Navigation: Error creating visualization - {ex.Message}");
            }
        }

        private bool CreateLineBetweenWaypoints(NavWaypoint from, NavWaypoint to)
        {
            try
            {
                // Calculate distance between waypoints
                double distance = Math.Sqrt(
                    Math.Pow((to.NS - from.NS) * Coordinates.MetresPerUnit, 2) + 
                    Math.Pow((to.EW - from.EW) * Coordinates.MetresPerUnit, 2) +
                    Math.Pow((to.Z - from.Z) * Coordinates.MetresPerUnit, 2)
                );

                // Two waypoints at the same position give a distance of 0, so no zero-length box
                // is created for them.
                if (distance <= 0) return false;

                // Create the D3D object
                var lineBox = CoreManager.Current.D3DService.NewD3DObj();
                if (lineBox == null) return false;

                // Configure the shape and appearance
                lineBox.SetShape(D3DShape.Cube);
                // ToArgb packs alpha, red, green and blue into the single int that the D3D object
                // expects.
                lineBox.Color = routeColor.ToArgb();

                // Anchor to middle point between waypoints
                float midNS = (float)(from.NS + to.NS) / 2f;
                float midEW = (float)(from.EW + to.EW) / 2f;
                float midZ = (float)((from.Z + to.Z) * 120) + 0.1f;
                
                lineBox.Anchor(midNS, midEW, midZ);

                // Orient towards the starting waypoint
                float orientNS = (float)from.NS;
                float orientEW = (float)from.EW;
                float orientZ = (float)(from.Z * Coordinates.MetresPerUnit) + 0.1f;
                
                // Aims the box at the starting waypoint, so its length axis follows the segment.
                lineBox.OrientToCoords(orientNS, orientEW, orientZ, true);

                // Set beam dimensions
                lineBox.ScaleX = 0.3f;  // Width
                lineBox.ScaleZ = 0.3f;  // Height  
                // The length is the distance computed above; the width and height are both fixed
                // at 0.3.
                lineBox.ScaleY = (float)distance; // Length
                
                lineBox.Visible = true;
                // Kept so that ClearRoute can hide and dispose it later.
                lineObjects.Add(lineBox);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Hides and disposes each object. Exceptions are swallowed one object at a time, so one
        /// failure does not stop the rest from being released, and the list is then emptied.
        /// </summary>
        private void ClearRoute()
        {
            foreach (var lineObj in lineObjects)
            {
                try
                {
                    lineObj.Visible = false;
                    lineObj.Dispose();
                }
                catch { }
            }
            lineObjects.Clear();
        }

        /// <summary>
        /// Safe to call more than once because of the disposed flag; afterwards WaypointCount reads
        /// 0.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                ClearRoute();
                waypoints.Clear();
                disposed = true;
            }
        }
    }

    /// <summary>
    /// Owns the single current route and the enabled flag that decides whether a loaded route is
    /// drawn.
    /// </summary>
    public class NavVisualization : IDisposable
    {
        public bool IsEnabled { get; private set; } = false;
        /// <summary>
        /// False for a loaded type 3 route, since that route has no waypoints.
        /// </summary>
        public bool HasRouteLoaded => currentRoute != null && currentRoute.WaypointCount > 0;
        public string CurrentRouteFile => currentRoute?.FileName ?? "None";
        /// <summary>
        /// Returns a copy, so callers cannot change the internal list.
        /// </summary>
        public List<string> AvailableNavFiles => new List<string>(availableNavFiles);
        /// <summary>
        /// Works out the directory again on every read, so a path changed in settings takes effect
        /// at once.
        /// </summary>
        public string VTankDirectory { get { InitializeVTankDirectory(); return vtankProfilesDirectory; } }
        
        private bool disposed = false;
        private NavRoute currentRoute = null;
        private string vtankProfilesDirectory = "";
        private List<string> availableNavFiles = new List<string>();
        /// <summary>
        /// Passed to every route this class loads, so all routes are drawn in this colour.
        /// </summary>
        private readonly Color comparisonRouteColor = Color.FromArgb(255, 255, 100, 100); // Bright red for comparison

        public event EventHandler RouteChanged;

        /// <summary>
        /// Works out the directory and scans for route files straight away, so any problem is
        /// reported to chat on construction.
        /// </summary>
        public NavVisualization()
        {
            InitializeVTankDirectory();
            RefreshNavFileList();
        }

        /// <summary>
        /// Tries three sources in order: a non-empty path in PluginSettings, then the ProfilePath
        /// value under the LocalMachine registry key, then a fixed default path. Registry errors
        /// fall through to the default. The default is not checked for existence here;
        /// RefreshNavFileList checks it. Only an unexpected exception leaves the directory empty,
        /// which RefreshNavFileList reports as not configured.
        /// </summary>
        private void InitializeVTankDirectory()
        {
            try
            {
                // First check if user has set a custom path
                if (!string.IsNullOrEmpty(PluginSettings.Instance?.VTankProfilesPath))
                {
                    vtankProfilesDirectory = PluginSettings.Instance.VTankProfilesPath;
                    return;
                }

                // Default VTank profiles directory
                string vtankPath = @"C:\Games\VirindiPlugins\VirindiTank\";
                
                // Quick registry check in case there's a custom path
                try
                {
                    // The using block releases the registry key handle on every path out of the
                    // block, including the early return.
                    using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Decal\Plugins\{642F1F48-16BE-48BF-B1D4-286652C4533E}"))
                    {
                        if (key != null)
                        {
                            string profilePath = key.GetValue("ProfilePath")?.ToString();
                            if (!string.IsNullOrEmpty(profilePath))
                            {
                                vtankProfilesDirectory = profilePath;
                                return;
                            }
                        }
                    }
                }
                catch { } // Registry lookup failed, use default
                
                vtankProfilesDirectory = vtankPath;
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat($"[NavViz] Error finding VTank directory: {ex.Message}");
                vtankProfilesDirectory = ""; // No fallback - user must configure
            }
        }


        /// <summary>
        /// Empties the list first, so a missing or unset directory leaves it empty. Only the top
        /// level of the directory is scanned. Names are stored without the extension, and names
        /// starting with "follow" or "--" are dropped regardless of case, so "MyRoute.NAV" lists as
        /// "MyRoute" while "Follow1.nav" is left out.
        /// </summary>
        public void RefreshNavFileList()
        {
            InitializeVTankDirectory(); // Ensure we have latest directory
            availableNavFiles.Clear();
            
            if (string.IsNullOrEmpty(vtankProfilesDirectory))
            {
                PluginCore.WriteToChat("VTank directory not configured. Set path in Settings tab.");
                return;
            }
            
            if (!Directory.Exists(vtankProfilesDirectory))
            {
                PluginCore.WriteToChat($"VTank directory not found: {vtankProfilesDirectory}");
                return;
            }

            try
            {
                // Find all .nav files in the main directory, excluding follow*.nav files
                var navFiles = Directory.GetFiles(vtankProfilesDirectory)
                    .Where(file => Path.GetExtension(file).Equals(".nav", StringComparison.OrdinalIgnoreCase))
                    .Select(file => Path.GetFileNameWithoutExtension(file))
                    .Where(name => !string.IsNullOrEmpty(name)) // Just exclude empty names
                    .Where(name => !name.StartsWith("follow", StringComparison.OrdinalIgnoreCase)) // Exclude follow*.nav
                    .Where(name => !name.StartsWith("--", StringComparison.OrdinalIgnoreCase)) // Exclude -- files
                    .OrderBy(name => name) // Just sort alphabetically
                    .ToList();

                availableNavFiles.AddRange(navFiles);

                if (navFiles.Count > 0)
                {
                    PluginCore.WriteToChat($"Navigation: Found {navFiles.Count} route files");
                }
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat($"Navigation: Error scanning files - {ex.Message}");
            }
        }

        /// <summary>
        /// Disposes the current route first, so a failed load leaves no route at all. An empty name
        /// or "None", the same placeholder that CurrentRouteFile returns, just clears the route and
        /// returns true. The name is given without its extension, as listed in AvailableNavFiles,
        /// and is joined to the directory that was last worked out; the directory is not looked up
        /// again here.
        /// </summary>
        public bool LoadRoute(string navFileName)
        {
            try
            {
                // Clear existing route
                if (currentRoute != null)
                {
                    currentRoute.Dispose();
                    currentRoute = null;
                }

                if (string.IsNullOrEmpty(navFileName) || navFileName == "None")
                {
                    RouteChanged?.Invoke(this, EventArgs.Empty);
                    return true;
                }

                string fullPath = Path.Combine(vtankProfilesDirectory, navFileName + ".nav");
                if (!File.Exists(fullPath))
                {
                    PluginCore.WriteToChat($"Navigation file '{navFileName}' not found");
                    RouteChanged?.Invoke(this, EventArgs.Empty);
                    return false;
                }

                // Create new route with RED color for clear comparison
                currentRoute = new NavRoute(fullPath, comparisonRouteColor);
                
                // A false result means nothing usable was read, so the half-built route is
                // released rather than kept.
                if (!currentRoute.LoadFromFile())
                {
                    currentRoute.Dispose();
                    currentRoute = null;
                    RouteChanged?.Invoke(this, EventArgs.Empty);
                    return false;
                }

                // Auto-show if enabled
                if (IsEnabled)
                {
                    currentRoute.Show();
                }

                RouteChanged?.Invoke(this, EventArgs.Empty);
                return true;
            }
            catch (Exception ex)
            {
                // On this path RouteChanged is not raised.
                PluginCore.WriteToChat($"Navigation: Failed to load '{navFileName}' - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Does nothing when the value is unchanged. Otherwise it applies the new value to the
        /// current route, if there is one, and announces the change in chat.
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            if (IsEnabled == enabled) return;

            IsEnabled = enabled;

            if (currentRoute != null)
            {
                if (enabled)
                {
                    currentRoute.Show();
                }
                else
                {
                    currentRoute.Hide();
                }
            }

            PluginCore.WriteToChat($"Navigation visualization {(enabled ? "enabled" : "disabled")}");
        }

        public void ToggleEnabled()
        {
            SetEnabled(!IsEnabled);
        }

        /// <summary>
        /// Gives, for example, "MyRoute (120 points) - Visible". "Hidden" means visualization is on
        /// but the route is not drawn, as with a type 3 route, which reports 0 points and which
        /// Show refuses to draw.
        /// </summary>
        public string GetStatus()
        {
            if (currentRoute == null)
                return "No route loaded";

            string status = $"{currentRoute.FileName} ({currentRoute.WaypointCount} points)";
            if (IsEnabled && currentRoute.IsVisible)
                status += " - Visible";
            else if (IsEnabled)
                status += " - Hidden";
            else
                status += " - Disabled";

            return status;
        }


        /// <summary>
        /// Releases the current route's 3D objects and waypoints; further calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {

                if (currentRoute != null)
                {
                    currentRoute.Dispose();
                    currentRoute = null;
                }

                disposed = true;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Media;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Runtime;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using MimeLix.Windows.Branding;
using MimeLix.Windows.Services;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Vector = System.Windows.Vector;

namespace MimeLix.Windows;
public partial class MainWindow:Window,IDisposable
{
    /// <summary>
    /// One coordinator per window; LoadProductionCoverageTableAsync reads tab progress through it.
    /// </summary>
    private readonly ProductionEvidenceCoordinator _productionCoordinator = new();
    /// <summary>
    /// Returns the same list as _workspaceLoadStateLines, not a copy, so entries added under either
    /// name appear under both.
    /// </summary>
    private List<KeyValuePair<string, string>> ProductionImportStateLines => _workspaceLoadStateLines;
    private void ClearProductionImportState(string pathOrUri, string kind) => ClearWorkspaceLoadState(pathOrUri);

}

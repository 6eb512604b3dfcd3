/*
 * Snapshots every layer for preview, optionally hiding the layers that are not selected.
 */
using System; using System.Collections.Generic; using System.Linq;
namespace BlendIt.Core;
/// <summary>
/// The &amp;= only turns visibility off, so a hidden layer stays hidden even when its id is
/// selected.
/// </summary>
public static class PreviewSelection{public static Layer[] Capture(IEnumerable<Layer> layers,IEnumerable<Guid> selected,bool selectedOnly){var ids=selected.ToHashSet();return layers.Select(layer=>{var result=layer.Snapshot();if(selectedOnly)result.Visible&=ids.Contains(result.Id);return result;}).ToArray();}}

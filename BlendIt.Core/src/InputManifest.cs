/*
 * Holds the input paths, their names, a receipt path and a directory, and checks them before use.
 */
using System; using System.Linq; using System.IO;
namespace BlendIt.Core;
/// <summary>
/// Validate throws ArgumentException unless 2 to 50 inputs pair one-to-one with names and every
/// path, including Receipt and Directory, is fully qualified.
/// </summary>
public sealed record InputManifest(string[] Inputs,string[] Names,string Receipt,string Directory){public void Validate(){if(Inputs==null||Names==null||Inputs.Length<2||Inputs.Length>50||Inputs.Length!=Names.Length)throw new ArgumentException("Select between 2 and 50 exposures.");if(Inputs.Any(p=>!Path.IsPathFullyQualified(p))||!Path.IsPathFullyQualified(Receipt)||!Path.IsPathFullyQualified(Directory))throw new ArgumentException("The Lightroom manifest contains an invalid path.");}}

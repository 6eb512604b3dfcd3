/*
 * Either runs the codec self-tests into a given directory or opens the editor for the JSON
 * manifest named by the single argument, returning 0 on success and 1 on any error.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using BlendIt.Core;

namespace BlendIt.Windows;

public static class Program
{
    /// <summary>
    /// WPF windows and message boxes need the main thread to be a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        try
        {
            if (args.Length == 2 && args[0] == "--self-test")
            {
                CodecTests.Run(args[1]);
                return 0;
            }
            if (args.Length != 1)
                throw new ArgumentException("Open BlendIt from Lightroom Classic's Plug-in Extras menu.");
            string text = File.ReadAllText(args[0]);
            // Property names match case-insensitively; a JSON null yields no manifest and is
            // rejected.
            InputManifest manifest = JsonSerializer.Deserialize<InputManifest>(text, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }) ?? throw new ArgumentException("The Lightroom manifest is empty.");
            manifest.Validate();
            new Application().Run(new Editor(manifest));
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error);
            // Self-test failures go to self-test-error.txt in the test directory, creating it if
            // needed, instead of a dialog.
            if (args.Length == 2 && args[0] == "--self-test")
            {
                Directory.CreateDirectory(args[1]);
                File.WriteAllText(Path.Combine(args[1], "self-test-error.txt"), error.ToString());
            }
            else
                MessageBox.Show(error.Message, "BlendIt", MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }
    }
}

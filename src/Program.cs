/*
 * Plays the caller's part for the settings dialog: it opens the dialog on default settings,
 * prints a line for each callback and, once the dialog closes, its result and every setting.
 */
using System.Globalization;
using KeystrokeVisualizer.Config;
using KeystrokeVisualizer.UI;

namespace KeystrokeVisualizer;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        Application.EnableVisualStyles();
        var settings = new AppSettings();
        using (var form = new SettingsForm(settings, () => Console.WriteLine("changed"), () => Console.WriteLine("preview")))
            Console.WriteLine(form.ShowDialog());

        foreach (var property in typeof(AppSettings).GetProperties().Where(p => p.CanWrite))
        {
            var value = property.GetValue(settings);
            Console.WriteLine($"{property.Name}={(value is IEnumerable<string> names ? string.Join(",", names) : Convert.ToString(value, CultureInfo.InvariantCulture))}");
        }
    }
}

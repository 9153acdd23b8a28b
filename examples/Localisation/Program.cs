/*
 * Creates a LocalisationManager, uses it only through ILocalisationManager, and prints a string, a
 * fallback default, a resource object and the size of a resource image.
 */
#region References
using System;
using System.Drawing;
using Gardalia.Interfaces;
using Gardalia.Localisation;
#endregion

namespace Localisation
{
    // Shows a program using the library through its interface.
    class Program
    {
        static void Main()
        {
            ILocalisationManager localisation = new LocalisationManager();

            Console.WriteLine(localisation.GetString("BackupProduct"));
            // NoSuchKey is not a property, so the default comes back, with its {#...#} token
            // replaced as the tests expect.
            Console.WriteLine(localisation.GetString("Client", "NoSuchKey", "{#ProductName#} ..."));
            Console.WriteLine(localisation.GetObject("ProductName"));

            Image image = localisation.GetResourceImage("Client", "Placeholder");
            Console.WriteLine("Image: {0}x{1}", image.Width, image.Height);
        }
    }
}

/*
 * Checks LocalisationManager through its interface: brand tokens such as {#ProductName#} are
 * replaced both in found strings and in defaults, and with an unknown solution GetString returns
 * the default while GetObject throws.
 */
using System.Resources;
using Gardalia.Interfaces;
using Gardalia.Localisation;
using Xunit;

namespace Tests
{
    public class LocalisationManagerTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test gets its own
        /// manager.
        /// </summary>
        readonly ILocalisationManager localisation = new LocalisationManager();

        [Fact]
        public void GetStringReplacesTheBrandTokens()
        {
            Assert.Equal("Gardalia Backup", localisation.GetString("BackupProduct"));
        }

        [Fact]
        public void GetStringFallsBackToTheDefaultWithItsTokensReplaced()
        {
            // The key is missing, so the default is returned with {#TeamFoldersProduct#} replaced
            // by the product name.
            Assert.Equal("Gardalia Team Folders here", localisation.GetString("Client", "NoSuchKey", "{#TeamFoldersProduct#} here"));
        }

        [Fact]
        public void GetObjectReadsTheClientResources()
        {
            Assert.Equal("Gardalia", localisation.GetObject("ProductName"));
        }

        [Fact]
        public void GetResourceImageGivesTheImage()
        {
            Assert.Equal(1, localisation.GetResourceImage("Client", "Placeholder").Width);
        }

        [Fact]
        public void AnUnknownSolutionGivesTheDefaultFromGetStringButThrowsFromGetObject()
        {
            Assert.Equal("{#ProductName#}", localisation.GetString("NoSuchSolution", "ProductName", "{#ProductName#}"));
            Assert.Throws<MissingManifestResourceException>(() => localisation.GetObject("NoSuchSolution", "ProductName"));
        }

        [Fact]
        public void ANullDefaultGivesNull()
        {
            // When the key is missing, a null default is returned as null rather than throwing.
            Assert.Null(localisation.GetString("Client", "NoSuchKey", null));
        }
    }
}

/*
 * end-to-end tests that start the built launcher as its own process against a ProgramFolder, then
 * check what it printed and what it left on disk. each test builds a fresh folder from a given
 * manifest, may seed local or served files, calls Run once and deletes everything on dispose
 */
using System;
using System.IO;
using Xunit;

namespace JALTENOR_Astrometrica_Launcher.Tests
{
    public class LauncherTests
    {
        [Fact]
        public void MissingCatalogIsDownloadedAndUnzippedThenAstrometricaStarts()
        {
            // an empty manifest lists no files, and no catalog exists locally yet, so the download
            // is forced
            using (var program = new ProgramFolder(""))
            {
                string output = program.Run();

                Assert.Contains("Download progress: 100.00%", output);
                Assert.Equal(ProgramFolder.Catalog, File.ReadAllText(program.CatalogFile));
                Assert.True(Directory.Exists(program.SettingsFolder));
                // the launch line must be followed by the started program printing program.Folder,
                // which shows Astrometrica.exe ran with the program folder as its working
                // directory
                Assert.EndsWith("Launching Astrometrica\nAstrometrica stand-in started in " + program.Folder + "\n", output);
            }
        }

        /// <summary>
        /// 3 days old is past the two-day limit, so the served catalog replaces the local text; 1
        /// day old keeps it
        /// </summary>
        [Theory]
        [InlineData(3, true)]
        [InlineData(1, false)]
        public void CatalogIsRefreshedOnlyWhenOverTwoDaysOld(int days, bool refreshed)
        {
            using (var program = new ProgramFolder(""))
            {
                File.WriteAllText(program.CatalogFile, "local catalog\n");
                File.SetLastWriteTime(program.CatalogFile, DateTime.Now.AddDays(-days));

                string output = program.Run();

                Assert.Equal(refreshed ? ProgramFolder.Catalog : "local catalog\n", File.ReadAllText(program.CatalogFile));
                Assert.Equal(!refreshed, output.Contains("MPCORB.DAT is up to date"));
            }
        }

        [Fact]
        public void ManifestFilesOlderThanTheirDateAreFetchedFromTheirTxtNamesInsideTheFolderOnly()
        {
            // Settings.cfg and Stations.dat do not exist locally, so they must be fetched; the
            // last entry climbs out of the program folder
            using (var program = new ProgramFolder("/Settings.cfg,1/6/2025\n/Catalogs/Stations.dat,15/9/2025\n/Readme.txt,3/11/2025\n/../outside.txt,1/6/2025\n"))
            {
                File.WriteAllText(Path.Combine(program.Served, "Settings.txt"), "served settings");
                File.WriteAllText(Path.Combine(program.Served, "Stations.txt"), "served stations");
                File.WriteAllText(Path.Combine(program.Served, "Readme.txt"), "served readme");
                File.WriteAllText(Path.Combine(program.Served, "outside.txt"), "served outside");
                // written now, so this file is newer than its manifest date and must be kept
                File.WriteAllText(Path.Combine(program.Folder, "Readme.txt"), "local readme");

                string output = program.Run();

                Assert.Equal("served settings", File.ReadAllText(Path.Combine(program.Folder, "Settings.cfg")));
                Assert.Equal("served stations", File.ReadAllText(Path.Combine(program.Folder, "Catalogs", "Stations.dat")));
                Assert.Contains("Checking file: Readme.txt\nFile up to Date", output);
                Assert.Equal("local readme", File.ReadAllText(Path.Combine(program.Folder, "Readme.txt")));
                Assert.Contains("Skipping file outside the program folder: /../outside.txt", output);
                // Folder/../outside.txt is Root/outside.txt, beside the served copy, so this fails
                // if anything was written outside the program folder
                Assert.False(File.Exists(Path.Combine(program.Folder, "..", "outside.txt")));
            }
        }

        [Fact]
        public void FileMissingOnTheServerEndsTheUpdateAndAstrometricaStillStarts()
        {
            // nothing named Missing.txt is served, so its request gets a 404
            using (var program = new ProgramFolder("/Missing.cfg,1/6/2025\n"))
            {
                string output = program.Run();

                Assert.Contains("Error updating files", output);
                Assert.Contains("Launching Astrometrica\nAstrometrica stand-in started in", output);
            }
        }
    }
}

/*
 * Runs the built launcher as a child process against throwaway game folders and checks what it
 * prints and what it leaves on disk. NewGame builds the folder tree, Start runs the launcher from
 * the game root, and AssertLinked checks where a mod folder resolves. Each test reads the
 * launcher's whole output, which waits for the launcher to finish before the folders are checked.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace cscomoddb
{
    // Each test lays out a game folder, puts the built launcher into <game>/csco and starts it with mono as a user does.
    public class LauncherTests
    {
        static readonly string Bin = AppContext.BaseDirectory;

        static string NewGame(bool modInstalled = true, bool modFolders = true)
        {
            // A fresh temporary folder per call keeps tests from seeing each other's links or
            // files.
            string game = Directory.CreateTempSubdirectory().FullName;
            // These two game folders are the targets that the mod's maps/workshop and
            // panorama/fonts are expected to link to.
            Directory.CreateDirectory(game + "/csgo/maps/workshop");
            Directory.CreateDirectory(game + "/csgo/panorama/fonts");
            Directory.CreateDirectory(game + "/csco/csgo");
            if (modFolders)
            {
                Directory.CreateDirectory(game + "/csco/csgo/maps");
                Directory.CreateDirectory(game + "/csco/csgo/panorama");
            }
            if (modInstalled)
                File.WriteAllText(game + "/csco/csgo/gameinfo.txt", "");
            File.Copy(Bin + "SteamWorkshopLinker.exe", game + "/csco/SteamWorkshopLinker.exe");
            return game;
        }

        static Process Start(string game, string args)
        {
            // Relative paths in the arguments and in the expected output resolve against the game
            // root, so the launcher sits one folder below it.
            var start = new ProcessStartInfo("mono", "csco/SteamWorkshopLinker.exe " + args)
            {
                WorkingDirectory = game,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.Environment["LD_PRELOAD"] = Bin + "kernel32.so";
            return Process.Start(start);
        }

        static void AssertLinked(string game, string folder)
        {
            // Passing true follows chained links to the final folder; a path that is not a link
            // gives null, so the check fails instead of throwing.
            Assert.Equal(game + "/csgo/" + folder, Directory.ResolveLinkTarget(game + "/csco/csgo/" + folder, true)?.FullName);
        }

        [Fact]
        public void StartsThroughSteamAndLinksTheGamesFolders()
        {
            string game = NewGame();
            // Resolved from the game root, the printed steam URL collapses its double slashes into
            // exactly this path, so a copy of the steam program sits there.
            string steam = game + "/steam:/run/730/-game csco/csgo -untrusted -novid -high -language csco";
            Directory.CreateDirectory(Path.GetDirectoryName(steam));
            File.Copy(Bin + "steam", steam);

            // The arguments passed in ("-novid -high") show up between the fixed flags.
            Assert.Equal("steam://run/730//-game csco/csgo -untrusted -novid -high -language csco\n", Start(game, "-novid -high").StandardOutput.ReadToEnd());
            AssertLinked(game, "maps/workshop");
            AssertLinked(game, "panorama/fonts");
        }

        [Fact]
        public void StartsTheDedicatedServerWhereSrcdsStandsOneFolderUp()
        {
            string game = NewGame();
            File.Copy(Bin + "srcds.exe", game + "/srcds.exe");

            // With srcds.exe in the game root the launcher prints the server line, without
            // -untrusted or -high.
            Assert.Equal("srcds -game csco/csgo -steam -novid -language csco\n", Start(game, "-novid").StandardOutput.ReadToEnd());
            AssertLinked(game, "maps/workshop");
            AssertLinked(game, "panorama/fonts");
        }

        [Fact]
        public void MissingModShowsTheBoxThenOnlyPreparesTheFolders()
        {
            string game = NewGame(false, false);
            File.Copy(Bin + "srcds.exe", game + "/srcds.exe");
            Process launcher = Start(game, "-novid");
            // timeout caps the wait at 30 seconds; if no window appears, ReadLine returns null and
            // the next assert fails.
            var search = new ProcessStartInfo("timeout", "30 xdotool search --sync --name \"Mod is Missing!\"") { RedirectStandardOutput = true };
            string box = Process.Start(search).StandardOutput.ReadLine();
            Assert.NotNull(box);
            // Pressing Return closes the box so the launcher can go on and exit.
            Process.Start("xdotool", "key --window " + box + " Return").WaitForExit();

            Assert.Equal("", launcher.StandardOutput.ReadToEnd());
            // The mod had no maps folder, so workshop is left as a placeholder file and fonts is
            // not linked.
            Assert.True(File.Exists(game + "/csco/csgo/maps/workshop"));
            Assert.True(Directory.Exists(game + "/csco/csgo/panorama"));
            Assert.False(Directory.Exists(game + "/csco/csgo/panorama/fonts"));
        }

        [Fact]
        public void FreshModGetsThePlaceholderThenTheLinkWhichLaterStartsKeep()
        {
            string game = NewGame(true, false);
            string workshop = game + "/csco/csgo/maps/workshop";
            File.Copy(Bin + "srcds.exe", game + "/srcds.exe");

            Start(game, "").StandardOutput.ReadToEnd();
            Assert.True(File.Exists(workshop));

            Start(game, "").StandardOutput.ReadToEnd();
            AssertLinked(game, "maps/workshop");
            AssertLinked(game, "panorama/fonts");

            // An empty real folder left where the link was is replaced by a link again.
            Directory.Delete(workshop);
            Directory.CreateDirectory(workshop);
            Start(game, "").StandardOutput.ReadToEnd();
            AssertLinked(game, "maps/workshop");

            // A link that points somewhere else is kept as it is.
            Directory.Delete(workshop);
            Directory.CreateSymbolicLink(workshop, game + "/csgo");
            Start(game, "").StandardOutput.ReadToEnd();
            Assert.Equal(game + "/csgo", Directory.ResolveLinkTarget(workshop, true)?.FullName);

            Directory.Delete(workshop);
            Directory.CreateDirectory(workshop);
            // A folder with content is kept, and the server still starts.
            File.WriteAllText(workshop + "/de_map.bsp", "");
            Assert.Equal("srcds -game csco/csgo -steam -language csco\n", Start(game, "").StandardOutput.ReadToEnd());
            Assert.True(File.Exists(workshop + "/de_map.bsp"));
        }
    }
}

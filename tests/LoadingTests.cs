/*
 * Saves a look with hair preset 7 into a fresh PlayerPrefs folder, starts the host on that folder
 * and checks the load message. It also checks that the local player's id already carries an rk tag
 * built from that saved look.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ReLoupKing.Tests
{
    public class LoadingTests
    {
        [Fact]
        public void PluginLoadsAndTagsTheLocalIdWithTheSavedLook()
        {
            string folder = HostProcess.NewFolder();
            PlayerPrefs.FilePath = Path.Combine(folder, "PlayerPrefs.txt");
            PlayerPrefs.Reload();
            SavedAppearance.Save(Appearance.Default.WithColor(Slot.Hair, ColorChoice.FromPreset(Slot.Hair, 7)));

            string[] lines = HostProcess.Run("join 1 alice; show", folder);

            Assert.Contains("[Info   :ReLoupKing] ReLoupKing 2.0.0 loaded", lines);
            Assert.StartsWith("player 1 id=alice#rk=07000 ", HostProcess.Last(lines, "player 1"));
        }
    }
}

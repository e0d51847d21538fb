using System;
using System.IO;
using Xunit;

namespace DriveSwitcher.Tests
{
    public class DetectRules : Harness
    {
        [Fact]
        public void Nothing_set_or_an_address_that_is_not_one_is_unknown()
        {
            Assert.Equal(NetLocation.Unknown, LocationDetector.Detect(" ", new[] { "" }, 445, true, out string reason));
            Assert.Equal("Server name and IP address are not set", reason);

            Assert.Equal(NetLocation.Unknown, LocationDetector.Detect("localhost", new[] { "not-an-ip" }, 445, true, out reason));
            Assert.Equal("'not-an-ip' is not a valid IP address", reason);
        }

        [Fact]
        public void A_server_name_at_none_of_the_addresses_is_away_while_it_must_match()
        {
            int port = PortOf(Listen());
            Assert.Equal(NetLocation.Away, LocationDetector.Detect("127.0.0.2", new[] { "127.0.0.1" }, port, true, out string reason));
            Assert.Equal("127.0.0.2 is at 127.0.0.2, which isn't one of its addresses (127.0.0.1)", reason);

            Assert.Equal(NetLocation.Home, LocationDetector.Detect("127.0.0.2", new[] { "127.0.0.1" }, port, false, out _));
        }

        [Fact]
        public void SplitIps_takes_commas_semicolons_spaces_and_lines()
        {
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.2", "127.0.0.3", "127.0.0.4" },
                         LocationDetector.SplitIps("127.0.0.1, 127.0.0.2;127.0.0.3\r\n127.0.0.4\t127.0.0.1"));
        }
    }

    public class CheckRules : Harness
    {
        [Fact]
        public void A_server_that_stops_answering_is_held_for_one_recheck_before_its_drives_switch()
        {
            var server = Listen();
            var office = Site("Office", PortOf(server), Drive("P", "Projects"));
            var app = Start(office);
            server.Stop();

            Check();
            Assert.Equal("At Office", app.Summary);
            Assert.Equal(@"Connected to \\localhost\Projects", app.StatusFor(office.Id, "P"));

            Check();
            Assert.Equal("Away (local folders)", app.Summary);
            Assert.Equal("Using local folder " + Path.Combine(Root, "Projects"), app.StatusFor(office.Id, "P"));
        }

        [Fact]
        public void Two_locations_with_one_letter_leave_it_to_the_one_at_its_server()
        {
            var cabin = Site("Cabin", ClosedPort(), Drive("P", "Photos"));
            var office = Site("Office", PortOf(Listen()), Drive("P", "Projects"));
            var app = Start(cabin, office);

            Assert.Equal(@"Connected to \\localhost\Projects", app.StatusFor(office.Id, "P"));
            Assert.Equal("Not in use: P: is being used for Office", app.StatusFor(cabin.Id, "P"));
        }

        [Fact]
        public void A_changed_login_reconnects_the_locations_drives()
        {
            var office = Site("Office", PortOf(Listen()), Drive("P", "Projects"));
            office.UserName = "alice";
            var app = Start(office);
            Assert.Equal("P: net alice \\\\localhost\\Projects\n", TableText);

            var edited = office.Clone();
            edited.UserName = "bob";
            app.SaveLocation(office, edited);
            Settle();
            Assert.Equal("P: net bob \\\\localhost\\Projects\n", TableText);
        }
    }

    public class DriveManagerRules : Harness
    {
        [Fact]
        public void A_server_connected_under_another_login_is_disconnected_first()
        {
            AddToTable(@"-: net alice \\localhost\IPC$");
            AddToTable(@"Q: net alice \\localhost\Old");
            bool disconnectedOthers = false;

            string status = DriveManager.UseNetwork(Drive("P", "Projects"), "bob", "secret", ref disconnectedOthers);

            Assert.Equal(@"Connected to \\localhost\Projects", status);
            Assert.True(disconnectedOthers);
            Assert.Equal("P: net bob \\\\localhost\\Projects\n", TableText);
        }

        [Fact]
        public void A_local_disk_letter_is_never_taken_or_released()
        {
            AddToTable("E: disk 3");
            bool disconnectedOthers = false;

            Assert.Equal("local disk", DriveManager.GetLetterInfo("E").Describe());
            Assert.Throws<InvalidOperationException>(() => DriveManager.UseNetwork(Drive("E", "Projects"), "", "", ref disconnectedOthers));
            Assert.Throws<InvalidOperationException>(() => DriveManager.UseLocalFolder(Drive("E", "Projects")));
            DriveManager.Release("E");
            Assert.Equal("E: disk 3\n", TableText);
        }
    }

    public class SettingsRules : Harness
    {
        [Fact]
        public void The_password_is_kept_encrypted_and_read_back()
        {
            var site = Site("Office", 445);
            site.Password = "s3cret!";
            new AppConfig { Locations = { site } }.Save();

            Assert.DoesNotContain("s3cret!", File.ReadAllText(AppConfig.FilePath));
            Assert.Equal("s3cret!", AppConfig.Load().Locations[0].Password);
        }

        [Fact]
        public void The_log_moves_to_log_old_txt_past_one_megabyte()
        {
            Directory.CreateDirectory(AppConfig.Folder);
            File.WriteAllText(Log.FilePath, new string('x', 1000001));

            Log.Write("next");

            Assert.Equal(1000001, new FileInfo(Path.Combine(AppConfig.Folder, "log.old.txt")).Length);
            Assert.EndsWith("  next", Assert.Single(File.ReadAllLines(Log.FilePath)));
        }
    }
}

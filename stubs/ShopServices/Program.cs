// Host for the shop program's stand-ins: Google Drive, NorvaFen Cloud and the licence server, each
// on a free loopback port. Point the shop at them with the settings it prints.
using System;

namespace NorvaFen.StandIns
{
    public static class Program
    {
        public static void Main()
        {
            using (var drive = new GoogleDriveStandIn())
            using (var cloud = new CloudSyncStandIn())
            using (var licence = new LicenseServerStandIn())
            {
                Console.WriteLine("NORVAFEN_GOOGLE_DRIVE_API_URL=" + drive.Url + "   (credentials.json: auth_uri " + drive.Url + "/o/oauth2/auth, token_uri " + drive.Url + "/token)");
                Console.WriteLine("NORVAFEN_CLOUD_SYNC_URL=" + cloud.Url + "   one-time enrolment code: " + cloud.IssueCode());
                Console.WriteLine("NORVAFEN_ACTIVATION_URL=" + licence.Url + "   (refuses every activation)");
                Console.WriteLine("Enter stops them.");
                Console.ReadLine();
            }
        }
    }
}

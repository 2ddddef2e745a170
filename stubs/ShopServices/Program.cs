// Host for the shop program's stand-ins: Google Drive, NorvaFen Cloud and the licence server, each
// on a free loopback port, and the accounting relay on the cloud's own address under
// /api/v1/accounting/ (the shop reaches both through NORVAFEN_CLOUD_SYNC_URL; one process serves
// both, since under Mono a second process cannot listen on the same port). Point the shop at them
// with the settings it prints.
using System;
using NorvaFen.Stubs.AccountingRelay;

namespace NorvaFen.StandIns
{
    public static class Program
    {
        public static void Main()
        {
            using (var drive = new GoogleDriveStandIn())
            using (var cloud = new CloudSyncStandIn())
            using (var licence = new LicenseServerStandIn())
            using (var relay = new AccountingRelayServer(cloud.Url + "/api/v1/accounting/"))
            {
                relay.Start();
                Console.WriteLine("NORVAFEN_GOOGLE_DRIVE_API_URL=" + drive.Url + "   (credentials.json: auth_uri " + drive.Url + "/o/oauth2/auth, token_uri " + drive.Url + "/token)");
                Console.WriteLine("NORVAFEN_CLOUD_SYNC_URL=" + cloud.Url + "   one-time enrolment code: " + cloud.IssueCode());
                Console.WriteLine("   accounting relay on " + relay.Prefix);
                Console.WriteLine("NORVAFEN_ACTIVATION_URL=" + licence.Url + "   (refuses every activation)");
                Console.WriteLine("Enter stops them.");
                Console.ReadLine();
            }
        }
    }
}

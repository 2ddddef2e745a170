/*
 * Checks the built-in user guide end to end: the Help navigation entry with its title and F3 hint,
 * the F3 keyboard mapping, a live Help screen, and the topic catalog. Every topic needs a unique
 * non-blank key, group, title and intro plus at least one section, and every section needs a
 * heading. The catalog must hold at least 25 topics and 150 content items, include a fixed set of
 * required keys, and pass a full-text search probe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace NorvaFen.Accounting.Desktop {
public static class AccountingDesktopV389SelfTest {
    public static void Run() {
        if(!AccountingBuildIdentity.IsCheckpointAtLeast("0.389"))throw new InvalidOperationException("Current checkpoint must include the built-in detailed user guide.");
        var navigation=AccountingNavigationRegistry.CreateDefault().SingleOrDefault(x=>x.Key=="Help");
        if(navigation==null||navigation.Title!="Як користуватися"||navigation.HotkeyHint!="F3")throw new InvalidOperationException("Built-in help navigation is not discoverable.");
        if(AccountingKeyboardPolicy.ResolveNavigationTarget("F3")!="Help")throw new InvalidOperationException("F3 must open the built-in guide.");
        if(!AccountingWorkspaceScreenCatalog.IsLive("Help"))throw new InvalidOperationException("Help navigation does not point to a live screen.");
        var topics=AccountingHelpCatalog.Create();
        if(topics.Count<25)throw new InvalidOperationException("Detailed guide lost required topic coverage.");
        // Ordinal set; Add returns false for a key already seen, which the check below treats as a
        // duplicate.
        var keys=new HashSet<string>(StringComparer.Ordinal);int contentItems=0;
        foreach(var topic in topics){
            if(topic==null||string.IsNullOrWhiteSpace(topic.Key)||string.IsNullOrWhiteSpace(topic.Group)||string.IsNullOrWhiteSpace(topic.Title)
                ||string.IsNullOrWhiteSpace(topic.Intro)||topic.Sections.Count==0||!keys.Add(topic.Key))throw new InvalidOperationException("Help topic catalog is incomplete or duplicated.");
            foreach(var section in topic.Sections){
                if(section==null||string.IsNullOrWhiteSpace(section.Heading))throw new InvalidOperationException("Help section heading is missing.");
                // Each step and bullet counts once, plus one each for non-blank Text, Tip and
                // Warning; a section with 3 steps, 2 bullets, text and a tip adds 7.
                contentItems+=section.Steps.Count+section.Bullets.Count;if(!string.IsNullOrWhiteSpace(section.Text))contentItems++;
                if(!string.IsNullOrWhiteSpace(section.Tip))contentItems++;if(!string.IsNullOrWhiteSpace(section.Warning))contentItems++;
            }
        }
        if(contentItems<150)throw new InvalidOperationException("Built-in guide is not detailed enough.");
        DemandTopic(topics,"quick-start");DemandTopic(topics,"connection-for-clients");DemandTopic(topics,"counterparty-mapping");
        DemandTopic(topics,"import-batch");DemandTopic(topics,"needs-review");DemandTopic(topics,"reports");DemandTopic(topics,"startup-backup");
        DemandTopic(topics,"errors");DemandTopic(topics,"limitations");
        // Three known terms must match some topic and a word absent from the guide must match
        // none, so a Matches that returns true for everything fails.
        if(!topics.Any(x=>x.Matches("retailpos"))
            ||!topics.Any(x=>x.Matches("PRE_MIGRATION_BACKUP"))
            ||!topics.Any(x=>x.Matches("ОСВ"))||topics.Any(x=>x.Matches("слово-якого-немає-389")))throw new InvalidOperationException("Help full-text search contract failed.");
    }
    /// <summary>
    /// Uses an exact, case-sensitive key match and throws with the missing key in the message.
    /// </summary>
    private static void DemandTopic(IEnumerable<AccountingHelpTopic> topics,string key){
        if(!topics.Any(x=>x.Key==key))throw new InvalidOperationException("Required help topic is missing: "+key+".");
    }
}
}

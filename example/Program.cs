//  The example host: does the game's part and no more. It loads the module that Modules/Succession/SubModule.xml
//  names, builds a small campaign, starts it, then runs the commands read from standard input and resolves the
//  kingdoms' elections after each one.
using System.Reflection;
using System.Xml.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

// Drives the module without the game: it finds the DLL and entry class through SubModule.xml,
// creates that class and calls its protected OnSubModuleLoad by reflection, fills a fresh Campaign
// with kingdoms, clans, heroes and settlements, and only then calls the start hook, so the module
// sees a complete world. Every stub object adds itself to Campaign.Current when constructed, which
// is why the Campaign is created before any of them. Each input line goes to the weekly tick, a
// kill, an inquiry answer or a module console command, and every line ends with decisions resolved
// and the kingdoms printed.
Environment.SetEnvironmentVariable("HARMONY_LOG_FILE", BasePath.Name + "harmony.log");

//  =============================================================================
//  the module, loaded as the game loads it
XElement subModule = XElement.Load(BasePath.Name + "Modules/Succession/SubModule.xml").Element("SubModules").Element("SubModule");
Assembly assembly = Assembly.LoadFrom(BasePath.Name + subModule.Element("DLLName").Attribute("value").Value);
// The class name must be a full type name inside that assembly; if GetType finds none it returns
// null and CreateInstance throws.
var module = (MBSubModuleBase)Activator.CreateInstance(assembly.GetType(subModule.Element("SubModuleClassType").Attribute("value").Value));
// OnSubModuleLoad is protected, so it can only be reached through reflection with the NonPublic
// and Instance flags.
typeof(MBSubModuleBase).GetMethod("OnSubModuleLoad", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(module, null);

//  =============================================================================
//  the campaign: three kingdoms of three clans; each clan: id, leader, troops, gold, influence, town prosperity (0: a village)
var campaign = new Campaign();
new Game(campaign);
var kingdoms = new (string id, string name, (string id, string leader, int troops, int gold, float influence, float prosperity)[] clans)[]
{
    ("empire", "Northern Empire", new[] { ("lucon", "Lucon", 300, 30000, 500f, 6000f), ("vizartos", "Vizartos", 120, 15000, 900f, 0f), ("petrae", "Petrae", 220, 9000, 200f, 3000f) }),
    ("vlandia", "Vlandia", new[] { ("meroc", "Derthert", 250, 20000, 300f, 5000f), ("tymos", "Tymos", 180, 12000, 150f, 2500f), ("folcun", "Folcun", 90, 6000, 100f, 0f) }),
    ("sturgia", "Sturgia", new[] { ("vagir", "Raganvad", 260, 8000, 300f, 0f), ("gundaroving", "Gundar", 140, 40000, 120f, 4000f), ("kulomer", "Kulomer", 100, 25000, 80f, 3500f) }),
};
foreach (var (id, name, clans) in kingdoms)
{
    var kingdom = new Kingdom(id, name, new CultureObject(id));
    foreach (var (clanId, leader, troops, gold, influence, prosperity) in clans)
    {
        var clan = new Clan(clanId, clanId, kingdom) { Gold = gold, Influence = influence };
        // The first clan listed becomes the ruling clan through ??=, so Lucon, Meroc and Vagir
        // rule at the start.
        kingdom.RulingClan ??= clan;
        Hero hero = clan.Leader = new Hero(leader.ToLower(), leader, clan, 50) { PartyBelongedTo = new MobileParty { MemberRoster = { Count = troops }, Morale = 0.8f } };
        hero.Children.Add(new Hero(leader.ToLower() + "_heir", leader + "'s heir", clan, 24));
        hero.Children.Add(new Hero(leader.ToLower() + "_child", leader + "'s child", clan, 9));
        var notable = new Hero(clanId + "_notable", clanId + "'s notable", null, 40) { Power = 100 };
        // troops % 3 - 1 gives a relation of -1, 0 or 1: Lucon's 300 troops give -1, Petrae's 220
        // give 0 and Raganvad's 260 give 1.
        notable.SetRelation(hero, troops % 3 - 1);
        // A positive prosperity makes a town with loyalty 60, and zero makes a village of 400
        // hearths; the object is kept only through its own registration in the campaign.
        new Settlement(clanId + "_land", clan) { Notables = { notable }, Town = prosperity > 0 ? new Town { Loyalty = 60, Prosperity = prosperity } : null, Village = prosperity > 0 ? null : new Village { Hearth = 400 } };
    }
}
// Searches only heroes whose clan is in a kingdom, so the clanless notables are never found; an
// unknown id gives null.
Hero Find(string id) => Kingdom.All.SelectMany(k => k.Clans).SelectMany(c => c.Heroes).FirstOrDefault(h => h.StringId == id);
//  the player's clan is in Vlandia and does not rule it; Tymos and Folcun dislike the ruler
var player = new Clan("player", "Player's clan", Kingdom.All[1]) { Gold = 1000 };
campaign.PlayerClan = player;
player.Leader = new Hero("player", "Player", player, 25) { PartyBelongedTo = new MobileParty { MemberRoster = { Count = 40 }, Morale = 0.8f } };
Find("tymos").SetRelation(Find("derthert"), -20);
Find("folcun").SetRelation(Find("derthert"), -15);
// In the stub's vote, a clan's merit for a candidate is its leader's relation with the candidate's
// clan leader, so these values steer the Empire's vote.
Find("lucon").SetRelation(Find("vizartos"), 30);
Find("petrae").SetRelation(Find("vizartos"), -10);
Find("lucon").Traits[DefaultTraits.Authoritarian] = 1;
Find("vizartos").Traits[DefaultTraits.Oligarchic] = 1;

// The word load anywhere in the arguments calls OnGameLoaded instead of OnCampaignStart; both
// hooks get a null second argument.
if (args.Contains("load"))
    module.OnGameLoaded(Game.Current, null);
else
    module.OnCampaignStart(Game.Current, null);

//  =============================================================================
//  the commands: the module's console commands, week, kill <hero>, yes, no
var consoleCommands = assembly.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))
    .Select(m => (method: m, name: m.GetCustomAttribute<CommandLineFunctionality.CommandLineArgumentFunction>()))
    .Where(c => c.name != null).ToDictionary(c => c.name.ParentName + "." + c.name.Name, c => c.method);
PrintKingdoms();
Console.WriteLine("Commands: " + string.Join(", ", consoleCommands.Keys) + " <kingdom>, week, kill <hero>, yes, no");
for (string line; (line = Console.ReadLine()) != null;)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;
    if (words[0] == "week")
    {
        CampaignEvents.WeeklyTickEvent.Invoke();
        // Listeners run first, and only then does the clock move on by 168 hours.
        campaign.Hours += 24 * 7;
    }
    else if (words[0] == "kill" && words.Length == 2 && Find(words[1]) is Hero victim)
        KillCharacterAction.ApplyByOldAge(victim);
    else if (words[0] == "yes" || words[0] == "no")
        InformationManager.AnswerInquiry(words[0] == "yes");
    else if (consoleCommands.TryGetValue(words[0], out MethodInfo command))
        Console.WriteLine(command.Invoke(null, new object[] { words.Skip(1).ToList() }));
    else
        Console.WriteLine("Unknown command: " + line);
    // Runs after every line, unknown ones included, so a decision added by a command or an event
    // is settled before the next print.
    campaign.ResolveDecisions();
    PrintKingdoms();
}

void PrintKingdoms()
{
    foreach (Kingdom kingdom in Kingdom.All)
        Console.WriteLine($"== {kingdom.Name} ({kingdom.StringId}): ruled by {kingdom.Ruler?.Name} of {kingdom.RulingClan?.Name}"
            + string.Concat(Kingdom.All.Where(kingdom.IsAtWarWith).Select(k => ", at war with " + k.Name)));
}

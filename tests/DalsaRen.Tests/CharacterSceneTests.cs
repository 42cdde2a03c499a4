/*
 * Drives the characters scene through the console host as a user would. Each line clicks, types
 * into or chooses a labelled control, and the text returned after show is what the assertions
 * search. Most tests create Aria through Hero and then work on that sheet. Steps that need the GM
 * go through Approved, which supplies the reason the history asks for. Restarted rebuilds the
 * scene over the same library to check what survives a new start.
 */
using System;
using System.IO;
using System.Linq;
using DalsaRen.Host;
using DalsaRen.UI.Characters;
using Xunit;

namespace DalsaRen.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, never in parallel, which these
    /// tests need because they all go through Scene's static members.
    /// </summary>
    [Collection("Unity scenes")]
    public sealed class CharacterSceneTests
    {
        /// <summary>Starts the characters scene and creates Aria through the builder, with any extra builder lines first.</summary>
        private static HostConsole Hero(params string[] builder)
        {
            var console = Scene.Start("characters");
            // Builder lines go after the name and before Review, so a caller can visit stages.
            // With no lines, Aria keeps the defaults, which later tests show as Human · Guardian.
            console.Type(new[] { "click Create character", "type Name Aria" }.Concat(builder).Concat(new[] { "click Review", "click Create character" }).ToArray());
            return console;
        }
        /// <summary>Runs a line that asks for GM context, gives the reason, approves and shows the screen.</summary>
        private static string Approved(HostConsole console, string line, string reason = "GM ruling") { return console.Type(line, "type Reason " + reason, "click Approve", "show"); }
        private static CharacterApp App => Scene.Find<CharacterApp>();

        /// <summary>Quits and starts the scene again on the same library, as a second run of the host does.</summary>
        private static void Restarted(Action<HostConsole> run)
        {
            // The running scene is destroyed before a new one is built, so the two never exist at
            // the same time.
            UnityEngine.Object.DestroyImmediate(App.transform.parent.gameObject);
            var root = SceneBuilder.Build("characters");
            // The host line frame 1 runs before the callback gets the console. The finally
            // destroys the new root even when an assertion inside run fails.
            try { var console = new HostConsole(root); console.Run("frame 1"); run(console); } finally { UnityEngine.Object.DestroyImmediate(root); }
        }

        [Fact]
        public void TheBuilderWalksEveryStageRefusesAnOverspentAllocationAndCreates()
        {
            var console = Scene.Start("characters");
            // Choosing d10 for might brings the starting dice to 9 of the 8 allowed steps. The
            // summary then shows -1 remaining, and Create character appears only as unavailable.
            var shown = console.Type("click Create character", "type Name Aria", "click Stoutfolk", "click Next: Class", "click Scout", "click Next: Attributes", "choose might/Starting die d10", "show");
            Assert.Contains("Starting attribute dice use 9 of 8 steps.", shown); Assert.Contains("CANNOT CREATE YET", shown); Assert.Contains("9 of 8 steps used\n-1 remaining", shown);
            Assert.Contains("[Create character] (unavailable)", console.Type("click Review", "show"));
            // Lowering wits to d6 brings the dice back within the budget. The review then lists
            // d10, d8 and d6 with Defense 13, 12 and 11, one point for each die size.
            shown = console.Type("click Attributes", "choose wits/Starting die d6", "click Next: Skills", "choose melee d8", "choose lore d8", "click Next: Soul", "click Add Passion", "type Passion Avenge my brother",
                "click Next: Equipment", "click Sword", "click Spear", "click Next: Review", "show");
            Assert.Contains("Aria / Scout\nHP 16 / WP base 3 / Recoveries 3\nmight d10 / Defense 13\nfinesse d8 / Defense 12\nwits d6 / Defense 11", shown); Assert.Contains("Ready to create and save.", shown);
            shown = console.Type("click Create character", "show");
            Assert.Contains("Character / Overview", shown); Assert.Contains("Stoutfolk\nScout\nLevel 1 · XP 0", shown); Assert.Contains("Minor: Avenge my brother", shown); Assert.Contains("Reach  0–10 ft", shown);
            // Creating writes exactly one file into the library's Characters folder.
            Assert.Contains("Saved to Characters", shown); Assert.Single(Directory.GetFiles(Path.Combine(Scene.Library, "Characters")));
        }

        [Fact]
        public void ADraftIsSavedLeftAndResumed()
        {
            var console = Scene.Start("characters");
            // Saving a draft leaves the campaign unchanged, and going to GM tools keeps the draft
            // available for Resume draft.
            Assert.Contains("Draft saved. It has not changed the campaign.", console.Type("click Create character", "type Name Bren", "click Next: Class", "click Scout", "click Save draft", "click GM tools", "show"));
            var shown = console.Type("click Resume draft", "show");
            // Resuming reopens the stage that was open, Class, with Scout still selected.
            Assert.Contains("Character Builder / Class", shown); Assert.Contains("[Scout]\nMoves ahead and strikes from range.\nSelected", shown);
            shown = console.Type("click Characters", "show");
            Assert.Contains("[Bren]\nHuman · Scout\nLevel 1\nDraft", shown); Assert.Contains("Unfinished draft", shown);
            // A copy of the draft exported into the library is read first; the saved character is still listed.
            Console.SetIn(new StringReader(Path.Combine(Scene.Library, "Characters", "0-bren.rileycharacter") + "\n")); console.Run("click Export");
            Assert.Contains("Name: Bren", console.Type("click Continue draft", "show"));
            // Finishing the draft changes its label in the list from Draft to Character.
            Assert.Contains("Human · Scout\nLevel 1\nCharacter", console.Type("click Review", "click Create character", "click Characters", "show"));
        }

        [Fact]
        public void TheLibraryListsSearchesOpensAndDeletes()
        {
            // Discarding the builder session after Save draft needs approval, yet Bren's saved
            // draft is still listed next to Aria.
            var console = Hero(); console.Type("click Characters", "click Create character", "type Name Bren", "click Save draft", "click Discard draft", "click Approve");
            var shown = console.Type("show");
            Assert.Contains("[Bren]", shown); Assert.Contains("[Aria]", shown);
            // The search ignores case, so "ari" finds Aria; an empty search later restores the
            // full list.
            shown = console.Type("type Search ari", "show");
            Assert.Contains("[Aria]", shown); Assert.DoesNotContain("[Bren]", shown);
            Assert.Contains("No characters match your search.", console.Type("type Search zed", "show"));
            shown = console.Type("type Search", "click Aria", "click Delete", "show");
            // Deleting from the library asks for approval first and warns that the session
            // character and its token are kept.
            Assert.Contains("The current session character and tabletop token will remain.", shown);
            shown = console.Type("click Approve", "show");
            Assert.Contains("Deleted \"Aria\" from the Library. The session copy remains.", shown); Assert.DoesNotContain("[Aria]", shown); Assert.Contains("[Bren]", shown);
            // Bren is finished here so that the restarted scene has a saved character to open.
            console.Type("click Bren", "click Continue draft", "click Review", "click Create character");
            // A saved character opened in a new session joins it.
            Restarted(again => Assert.Contains("Character / Overview\n", again.Type("click Bren", "click Open sheet", "show")));
        }

        [Fact]
        public void ARileycharacterIsExportedAndImported()
        {
            // The file picker's stand-in asks on the console; the export lands beside the library, not in it.
            var console = Hero(); var file = Path.Combine(Scene.Library, "aria.rileycharacter"); Console.SetIn(new StringReader(file + "\n" + file + "\n"));
            // Each file dialog reads one line from Console input, so the queued path answers this
            // export and then the import below.
            Assert.Contains("Character exported.", console.Type("click Export character", "show")); Assert.True(File.Exists(file));
            // Once Aria is deleted from the library, only the import can bring the character back
            // into the list.
            console.Type("click Characters", "click Delete", "click Approve");
            var shown = console.Type("click Import", "show");
            // Built with no ancestry or class chosen, Aria comes back as Human · Guardian.
            Assert.Contains("Character imported. Select Open sheet or Continue draft.", shown); Assert.Contains("[Aria]\nHuman · Guardian\nLevel 1\nCharacter", shown);
        }

        [Fact]
        public void TheGmAdjustsResourcesStrainRestAndConditions()
        {
            var console = Hero(); console.Type("click Manage resources", "click Adjust resources");
            // A GM adjustment without a reason is not applied; Approve only shows the prompt until
            // a reason is typed.
            Assert.Contains("Enter a reason so everyone can understand this decision in the history.", console.Type("click hp/−1 (GM)", "click Approve", "show"));
            console.Type("type Reason Goblin arrow", "click Approve");
            Approved(console, "click wp/+1 (GM)"); Approved(console, "click recovery/−1 (GM)"); Approved(console, "click might/Strain +1"); Approved(console, "click finesse/Strain +1");
            var shown = Approved(console, "click finesse/Recover 1");
            // Starting from HP 16, WP 3 and 3 recoveries, the three adjustments give 15, 4 and 2.
            // Strain lowers might's effective die one size, from d8 to d6, and its Defense from 12
            // to 11. The strain on finesse is recovered, so finesse is back at d8.
            Assert.Contains("HP 15 / 16", shown); Assert.Contains("WP 4 / base 3", shown); Assert.Contains("RECOVERY 2", shown);
            Assert.Contains("might / base d8 → effective d6 / Defense 11", shown); Assert.Contains("finesse / base d8 → effective d8", shown);
            shown = Approved(console, "type Conditions Prone; Dazed");
            Assert.Contains("Conditions / GM labels, separated by semicolons: Prone; Dazed", shown);
            // The long rest returns WP to its base of 3 and clears might's strain, but HP stays at
            // 15.
            shown = Approved(console, "click Long rest (GM)");
            Assert.Contains("WP 3 / base 3", shown); Assert.Contains("might / base d8 → effective d8", shown); Assert.Contains("HP 15 / 16", shown);
        }

        [Fact]
        public void APlayerRequestsAnEffortRulingThatTheGmRecords()
        {
            // Switching identity makes the local user a player, who is not offered Rewind.
            var console = Hero(); var shown = console.Type("click GM tools", "click Switch identity", "show");
            Assert.Contains("Local test identity: PLAYER", shown); Assert.DoesNotContain("[Rewind]", shown);
            shown = console.Type("click Characters", "click Open sheet", "click Actions", "click Review check", "show");
            // The player cannot approve the check and can only ask the GM for a ruling.
            Assert.Contains("This action needs GM approval.", shown); Assert.DoesNotContain("[Approve]", shown);
            Approved(console, "click Request ruling", "Can I push harder?");
            Assert.Contains("Pending rulings: 1", console.Type("click Overview", "show"));
            shown = console.Type("click GM tools", "click Switch identity", "click Characters", "click Open sheet", "click Manage resources", "show");
            // Back as GM, the pending request shows the player's reason; recording a ruling
            // removes it.
            Assert.Contains("PENDING GM: Effort: Can I push harder?", shown); Assert.Contains("[Rewind]", shown);
            Assert.DoesNotContain("PENDING GM", Approved(console, "click Record ruling", "Push once"));
        }

        [Fact]
        public void ACheckWithAPassionThenEachBaneSettledByStrainMaliceOrWear()
        {
            var console = Hero("click Soul", "click Add Passion", "type Passion Avenge my brother", "choose Passion Defining"); console.Type("click Actions");
            var shown = console.Type("choose Defining Resonance", "choose GM timing ruling for this check's Passion resource effects Before this roll", "show");
            Assert.Contains("Player's Passion choice: Gain WP  (Gain WP | Recover Strain)", shown);
            Approved(console, "click Review check", "For my brother");
            // Gaining WP before the roll raises Willpower from 3 to 4, and the last audit line
            // records the chosen timing.
            Assert.Contains("Passion cost timing=before", App.Session.Audit.Last()); Assert.Equal(4, App.Selected.Character.Willpower);
            // Natural Banes of that roll are given to Malice, since a new check waits for them.
            Assert.Contains("Player's Passion choice: Automatic Banes  (Automatic Banes | Bane + Strain (Defining only))", console.Type("click Malice", "click Malice", "choose Defining Dissonance", "show"));
            shown = Approved(console, "click Review check", "Doubt");
            // Each Bane of the Dissonance check is settled on its own: by strain, by giving
            // Malice, or by absorbing it on an item for one Wear.
            Assert.Contains("Bane 1 / choose separately\n[Strain]\n[Malice]\nAbsorb Bane 1 on Sword\n[Wear +1]", shown); Assert.Contains("Bane 2 / choose separately", shown);
            console.Type("click Strain", "click Malice", "click Malice", "click Malice"); Approved(console, "click Review check", "Again"); console.Run("click Absorb Bane 1 on Shield/Wear +1");
            // The decisions of every check in the session are gathered, so each kind must appear
            // in at least one of them: strain on might, Malice, and wear.
            var decisions = App.Session.Snapshot.State.Checks.Values.SelectMany(c => c.BaneDecisions).ToList();
            Assert.Contains("strain:might", decisions); Assert.Contains("grant_malice", decisions); Assert.Contains(decisions, d => d != null && d.StartsWith("wear:"));
            // Absorbing a Bane on the shield shows up as one point of Wear on it.
            Assert.Contains("Shield / Wear 1", console.Type("click Equipment", "show"));
        }

        [Fact]
        public void ItemsAreEquippedAndUnequippedAndASharedSlotIsRefused()
        {
            var console = Hero(); console.Type("click Equipment");
            // Aria starts with the sword equipped, so equipping the spear in the same slot is
            // refused until the sword is unequipped.
            Assert.Contains("Two equipped items share a slot.", console.Type("click Spear/Equip", "show"));
            var shown = console.Type("click Sword/Unequip", "click Spear/Equip", "show");
            Assert.Contains("Sword / Wear 0 / A one-handed blade.\n[Equip]\nSpear / Wear 0 / A long thrusting weapon.\n[Unequip]", shown);
        }

        [Fact]
        public void TethersGrowAtrophyTakeFrictionAndAreCalibrated()
        {
            var console = Hero(); console.Type("click Soul");
            Approved(console, "click Minor Conviction/Growth"); Approved(console, "click Major Conviction/Atrophy");
            console.Run("choose Attachment/Against this Tether finesse"); Approved(console, "click Attachment/Approve friction");
            var shown = Approved(console, "type Attachment/Calibrate wording My village");
            Assert.Contains("Major Conviction / Achieve Master my craft", shown); Assert.Contains("Minor Conviction / Preserve Truth", shown); Assert.Contains("Defining Attachment / Protect My village", shown);
            Assert.Contains("Voluntary Tether friction: home / finesse", shown);
            shown = console.Type("click Overview", "show");
            // The friction chosen against finesse shows in the overview as finesse at d6 below its
            // base d8.
            Assert.Contains("finesse  d6 (base d8)", shown); Assert.Contains("Willpower  2 / 10", shown);
        }

        [Fact]
        public void TheSoulEditorRunsMetamorphosisApotheosisAndIntegration()
        {
            var console = Hero("click Soul", "click Add Passion", "type Passion Avenge my brother", "choose Passion Major"); console.Type("click Soul");
            // Metamorphosis is only a draft at first; the Conviction changes only when Confirm is
            // approved.
            var shown = console.Type("click Conviction / Major/Metamorphosis", "choose Direction Overturn", "type Target Lies", "show");
            Assert.Contains("SOUL / METAMORPHOSIS / DRAFT", shown); Assert.Contains("Rank: Major / rank preserved; cost 0 WP", shown);
            Assert.Contains("Major Conviction / Overturn Lies", Approved(console, "click Confirm"));
            // The XP typed for the apotheosis is granted on confirmation, taking Aria from XP 0 to
            // 3.
            shown = console.Type("click Attachment/Apotheosis", "type Target New home", "type GM-approved XP for this compound event 3", "show");
            Assert.Contains("SOUL / APOTHEOSIS / DRAFT", shown); Assert.Contains("Major / Lies\n[Promote for renewal]", shown);
            shown = Approved(console, "click Confirm");
            Assert.Contains("Defining Attachment / Protect New home", shown); Assert.Contains("Level 1 · XP 3", shown);
            shown = console.Type("click Integrate", "show");
            // Integration turns the Major Passion into a Conviction one rank lower, Minor, for 1
            // WP.
            Assert.Contains("Rank: Minor / one rank below Passion; cost 1 WP", shown);
            Assert.Contains("Minor Conviction / Achieve Avenge my brother", Approved(console, "click Confirm"));
        }

        [Fact]
        public void PassionsAreRewordedRerankedRemovedAndAdded()
        {
            var console = Hero("click Soul", "click Add Passion", "type Passion Avenge my brother", "choose Passion Major"); console.Type("click Soul");
            // A prompt replaced before it is approved sends nothing: the new urge does not go with the wording.
            console.Run("type Describe a new urge Keep my oath"); Assert.DoesNotContain("Keep my oath", Approved(console, "type Update urge Avenge my sister"));
            Approved(console, "type Describe a new urge Keep my oath");
            // Reranking the Minor Passion to Major leaves two Major Passions, one for each urge.
            var shown = Approved(console, "choose Passion / Minor/Rank Major");
            Assert.Contains("Passion / Major\nAvenge my sister", shown); Assert.Contains("Passion / Major\nKeep my oath", shown);
            // Resolving removes Avenge my sister, so the overview then lists only Keep my oath
            // under Passions.
            shown = Approved(console, "click Passion / Major/Resolve / remove");
            Assert.DoesNotContain("Avenge my sister\n", shown); Assert.Contains("Keep my oath", shown);
            Assert.Contains("[Passions]\nMajor: Keep my oath\n", console.Type("click Overview", "show"));
        }

        [Fact]
        public void XpIsAwardedByHandAndByQuizThenALevelIsPreviewedAndCommitted()
        {
            var console = Hero(); var shown = console.Type("click Advancement", "click Plan next level", "show");
            // At XP 0 no level is available, so Commit level is shown as unavailable.
            Assert.Contains("Level-up unavailable: No level-up is available.\nCommit one level. Current resources are preserved pending GM ruling.\n[Commit level] (unavailable)", shown);
            console.Run("type Award XP 6"); Assert.Contains("Level 1 / XP 6", Approved(console, "click Review XP award"));
            console.Type("click Review session", "type Session ID s1", "choose 1. Participation Yes", "choose 3. Combat 2", "choose 7. Heroism Yes");
            // The quiz answers add 4 XP, taking the total from 6 to 10, which is enough for the
            // next level.
            shown = Approved(console, "click Record quiz");
            Assert.Contains("Level 1 / XP 10", shown); Assert.Contains("You have enough XP.", shown);
            shown = console.Type("choose Next level / attribute +1 step wits", "show");
            // The preview shows level 2 using all 10 XP, while the sheet itself still reads Level
            // 1 / XP 10.
            Assert.Contains("PREVIEW / Level 2 / maximum HP 21 / WP base 4 / XP remaining 0", shown); Assert.Contains("Level 1 / XP 10", shown);
            shown = console.Type("click Commit level", "show");
            // Committing spends the XP and adds the new level's feature.
            Assert.Contains("Level 2 / XP 0", shown); Assert.Contains("Steadfast / Hold your ground when pushed.", shown);
        }

        [Fact]
        public void SavingMarksTheCharacterSavedAndRewindStepsBack()
        {
            var console = Hero(); console.Type("click Manage resources", "click Adjust resources");
            var shown = Approved(console, "click hp/−1 (GM)");
            // An unsaved change marks the sheet as a session copy until it is saved.
            Assert.Contains("Session copy · Save character to keep current changes", shown); Assert.Contains("HP 15 / 16", shown);
            shown = console.Type("click Save character", "show");
            Assert.Contains("Character saved to Characters.", shown); Assert.Contains("Saved to Characters", shown);
            shown = console.Type("click Rewind", "show");
            // Rewind undoes the last recorded change, the HP loss, so the sheet is again an
            // unsaved session copy.
            Assert.Contains("Rewound one recorded change.", shown); Assert.Contains("HP 16 / 16", shown); Assert.Contains("Session copy", shown);
        }

        [Fact]
        public void ACharacterIsPlacedDraggedAndSelectedOnTheBoard()
        {
            // A failing action (an anchor that is not a number) becomes a notice.
            var console = Hero(); Assert.Contains("not in a correct format", console.Type("click Open tabletop", "click Place character", "show"));
            // With numeric anchors Aria is placed at (10,10); Bren is then created and placed at
            // (20,20).
            console.Type("type Anchor X 10", "type Anchor Y 10", "click Place character", "click Characters", "click Create character", "type Name Bren", "click Review", "click Create character");
            var shown = console.Type("click Open tabletop", "type Anchor X 20", "type Anchor Y 20", "click Place character", "show");
            Assert.Contains("Character placed.", shown); Assert.Contains("Bren\nLevel 1 · HP 16 · Willpower 3\nAnchor (20,20,0) ft", shown);
            // board x y selects the token anchored at that cell, here Aria.
            Assert.Contains("Aria\nLevel 1 · HP 16 · Willpower 3\nAnchor (10,10,0) ft", console.Type("board 10 10", "show"));
            // The drag from (10,10) to (10,14) is checked for a clear path and destination before
            // Aria's anchor moves.
            Assert.Contains("Legal: path and destination are clear.", console.Run("drag 10 10 10 14"));
            Assert.Contains("Aria\nLevel 1 · HP 16 · Willpower 3\nAnchor (10,14,0) ft", console.Run("show"));
            Assert.Contains("Bren\nHuman\nGuardian", console.Type("board 20 20", "click Inspect", "show"));
        }

        [Fact]
        public void TheQuickSheetKeepsItsOrderAndCollapsedSectionsPerUserAcrossStarts()
        {
            // Moving SKILLS up and collapsing HEALTH change only the current user's quick sheet.
            var console = Hero(); console.Type("click Open tabletop", "click SKILLS/Up", "click HEALTH/Collapse");
            // HEALTH is the first section, so Up is unavailable, and it is collapsed, so it offers
            // Expand.
            const string kept = "HEALTH\n[Up] (unavailable)\n[Down]\n[Expand]";
            var shown = console.Run("show");
            Assert.Contains(kept, shown); Assert.True(shown.IndexOf("SKILLS") < shown.IndexOf("REACTIONS"));
            // The other identity still sees HEALTH expanded, because the preferences are kept per
            // user.
            Assert.Contains("HEALTH\nHP 16 / 16", console.Type("click GM tools", "click Switch identity", "click Open tabletop", "show"));
            Restarted(again =>
            {
                // After the restart, the same user's order and collapsed section are read back
                // from the library.
                shown = again.Type("click Open sheet", "click Open tabletop", "show");
                Assert.Contains(kept, shown); Assert.True(shown.IndexOf("SKILLS") < shown.IndexOf("REACTIONS"));
            });
        }

        [Fact]
        public void ARowReportsOnlyWhenEditingEndsAndARebindDropsTheOldListener()
        {
            // A row cloned from the builder's prefab is bound by hand, outside any builder stage.
            Scene.Start("characters"); var row = UnityEngine.Object.Instantiate(App.Builder.RowPrefab, App.transform); string edited = null;
            row.Bind("Name", "Aria", v => edited = v);
            // Setting text raises only onValueChanged, so the callback waits until onEndEdit
            // reports the final value.
            row.Input.text = "Bren"; Assert.Null(edited); row.Input.onEndEdit.Invoke("Bren"); Assert.Equal("Bren", edited);
            // Binding again without a callback drops the earlier listener, so the later edit never
            // reaches it and edited stays "Bren".
            row.Bind("Name", "Bren"); row.Input.onEndEdit.Invoke("Cara"); Assert.Equal("Bren", edited);
        }
    }
}

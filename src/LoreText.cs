/*
 * Holds the game's story prose as fixed data: one array of seven documents, each tagged with a
 * species id and a title and made of ordered blocks of text. Nothing here reads, filters or
 * displays the text; a consumer indexes Docs or scans it by RaceId, then walks each document's
 * Blocks array front to back, and Kind is the only field that says whether a block is a heading,
 * main copy or a note. The array is built once, when the class is first used. Because the field is
 * static readonly, only the Docs reference is fixed: Docs[i].Title or Docs[i].Blocks[j].Text can
 * still be overwritten in place, and every later reader sees the change. Doc and Block are
 * structs, so copying Docs[i] into a local copies RaceId and Title, but the copy still shares the
 * same Blocks array with the stored entry.
 */
using UnityEngine;

/// <summary>
/// Raw story text, one document per species plus a foundation file and an epilogue.
/// </summary>
public static class LoreText
{
    // Block kinds. Header is a document heading; Note is the closing flavour text that ends
    // most sections; Body is the main copy.
    public const int Header = 0;
    /// <summary>
    /// Kind values are plain int constants, not an enum, so the compiler accepts any integer in
    /// Block.Kind; only 0, 1 and 2 are given a meaning here. Body is the most common kind in Docs.
    /// In every document, Body blocks sit between the Header blocks at the top and the Note at the
    /// bottom, though Note blocks can also appear between them. Because Header is 0, a Block whose
    /// Kind is never set counts as a Header. Renumbering these constants changes the meaning of
    /// every Kind in Docs, because each block refers to them by name.
    /// </summary>
    public const int Body   = 1;
    /// <summary>
    /// Besides closing a document, Note blocks also appear between Body blocks. In the Squishies
    /// document, a Note follows the line about the colony not having fired yet. In the
    /// Viridiplantae document, a Note carries the quoted first message. In the epilogue, a Note
    /// holds the two-word answer "It is." in the middle, and the epilogue ends on two Notes in a
    /// row. So a consumer that treats the first Note as the end of a document would drop the blocks
    /// after it. Checked entry by entry, the last block of every document in Docs is a Note.
    /// </summary>
    public const int Note   = 2;

    /// <summary>A section of prose.</summary>
    public struct Block
    {
        /// <summary>
        /// Every Block in Docs sets Kind explicitly to one of the three named constants. A Block
        /// made with new Block() or default instead gets Kind 0, which is Header, and a null Text.
        /// Any code that builds blocks at runtime must set both fields, or it will produce an empty
        /// heading rather than empty body copy. Nothing stops a value outside 0 to 2, so the code
        /// that reads Kind decides what an unknown value means.
        /// </summary>
        public int    Kind;      // Header, Body or Note
        /// <summary>
        /// Long texts are written as string literals joined with +. Each piece ends with a space
        /// before the next begins, so deleting that trailing space merges two words: "a little of
        /// our shared " + "courage." becomes "shared courage.", but without the space it becomes
        /// "sharedcourage.". Header texts use a newline to split a heading line from a
        /// classification or designation line. Many texts contain inline bold and italic tags and
        /// backslash-escaped double quotes. None of the entries in Docs leaves Text null.
        /// </summary>
        public string Text;
    }

    /// <summary>One document, with its blocks in display order.</summary>
    public struct Doc
    {
        /// <summary>
        /// RaceId values are lowercase words joined by an underscore, such as "eldarian_pho". They
        /// do not match the Title spelling, so comparisons must use the exact id. RaceId is not
        /// unique: across seven documents there are only six distinct ids, because "earthlings"
        /// belongs to both the foundation file at index 0 and the epilogue at index 6. Code that
        /// needs exactly one document per species cannot use RaceId alone as a key. Keying a
        /// dictionary on it would throw on the duplicate when using Add, or keep only one of the
        /// two documents when assigning by indexer.
        /// </summary>
        public string   RaceId;  // which species this document belongs to
        /// <summary>
        /// Title is stored in upper case and may contain backslash-escaped double quotes, as in the
        /// foundation file's title, where the quoted phrase is part of the string. The Title is
        /// separate from the Header blocks: the species documents use a short name here, while
        /// their first Header block carries a longer heading line and a classification line.
        /// Changing one does not change the other.
        /// </summary>
        public string   Title;   // document heading
        /// <summary>
        /// Blocks are kept in the order they should appear. Checked entry by entry, every document
        /// in Docs starts with one or two Header blocks and ends with a Note, with Body and
        /// sometimes Note blocks in between. Lengths differ from document to document. For example,
        /// the epilogue has nine blocks: one Header, then Body, Note, four Body, and two Notes.
        /// Since Doc is a struct, a copied Doc points at the same Blocks array. Editing
        /// copy.Blocks[0].Text therefore changes the stored document too, while assigning
        /// copy.Title changes only the copy.
        /// </summary>
        public Block[]  Blocks;
    }

    // A foundation file, the five species files, then an epilogue. One entry per document.
    public static readonly Doc[] Docs = {

        // ------------------------------------------------------------------ i ----
        // The Earthlings. The Fold, the Sub-Ether, and the first sweep of the
        // neighbourhood are here.
        new Doc {
            // The foundation file shares the "earthlings" id with the epilogue, the last entry in
            // Docs. A linear search by RaceId that stops at the first match always returns this
            // document and never reaches the epilogue. To get the epilogue, look it up by index or
            // by Title. Moving either document changes which one such a search finds. If this id
            // were changed, the foundation file would no longer be grouped with the epilogue under
            // the same id.
            RaceId = "earthlings",
            Title  = "FOUNDATION FILE: \"WHY WE FIGHT\"",
            Blocks = new[] {
                new Block { Kind = Header, Text =
                    "GSG EXPEDITIONARY COMMAND\n" +
                    "Recruit Orientation Pamphlet 1 of 7 - UNCLASSIFIED - Approved for all ranks and civilian dependents" },

                new Block { Kind = Body, Text =
                    "Welcome home, friend. Pull up a chair, a mug of coffee and a little of our shared " +
                    "courage. We are the finest fighting force in the history of the species, and every one " +
                    "of us deserves to know what it is we are protecting." },

                new Block { Kind = Body, Text =
                    "<b>The Fold.</b> In Year 61 of the Reconstruction, GSG engineers did what generations of " +
                    "scientists called impossible. By capturing a black hole in a magnetic cradle and folding " +
                    "space-time around it like a napkin around a sandwich, we opened a road into the " +
                    "<b>Sub-Ether</b>: the quiet layer underneath the universe where distance does not matter. " +
                    "A fleet that would take nine thousand years to cross to the next arm of the galaxy now " +
                    "makes the trip in an afternoon. That is the Fold. It is the greatest thing we have ever " +
                    "built, and it belongs to every one of us." },

                new Block { Kind = Body, Text =
                    "<b>The Neighbourhood.</b> Here is the part the textbooks of our grandparents did not " +
                    "prepare us for: <i>we are not alone.</i> Within sixteen years of opening the road, our " +
                    "survey ships met five other intelligent species. We came in peace, with a flag, a hot meal " +
                    "and an offer of trade. Every single one of them has since shown itself to be dangerous, " +
                    "unreasonable, or both." },

                new Block { Kind = Body, Text =
                    "Let us not listen to anyone who says we started these wars. We <i>finished</i> the first " +
                    "contact with each of them, which is what a responsible neighbour does. If a stranger " +
                    "shows up on our lawn with no manners and strange equipment, we do not wait for him to " +
                    "explain himself. We call the authorities. We are the authorities." },

                new Block { Kind = Body, Text =
                    "<b>A Note on Words.</b> Every species has its own name for the road beneath the " +
                    "universe, and every one of them is wrong. Ours is the Sub-Ether, and it is the only name " +
                    "that appears on a GSG chart. We will hear others in the field: <i>the Dark</i>, " +
                    "<i>the Quant</i>, <i>the Rift</i>, <i>the Humm</i>, <i>Umbra</i>. Let us not repeat them. " +
                    "A species that names a place begins to think it owns it." },

                new Block { Kind = Body, Text =
                    "<b>Our Rifle.</b> Every Marine, Pyro and Sniper in the field carries the simple promise " +
                    "of GSG law: <i>We will not leave a threat standing to be a problem for our children.</i> " +
                    "Let us remember that threats are not always obvious. That is why we have intelligence " +
                    "officers, and that is why we do not ask them questions." },

                new Block { Kind = Body, Text =
                    "Pamphlets 2 through 6 cover the five species we may encounter. Pamphlet 7 covers how we " +
                    "talk to our families about what we have seen." },

                new Block { Kind = Note, Text =
                    "Welcome to the GSG. Let us stand tall together. We are the good ones." },
            },
        },

        // ------------------------------------------------------------------ ii ---
        // The Squishies: the bio-colony and the shielded forms.
        new Doc {
            RaceId = "squishies",
            Title  = "THE SQUISHIES",
            Blocks = new[] {
                new Block { Kind = Header, Text =
                    "GSG XENOBIOLOGY CORPS - FIELD BRIEFING, \"THE CRADLE INCIDENT\"\n" +
                    "Classification: RESTRICTED (Medical Staff Only). Annotated for public release by the " +
                    "Ministry of Public Morale." },

                new Block { Kind = Header, Text =
                    "Species designation: \"Squishies\" (soldiers' slang, adopted into regulation after Year " +
                    "79).\n" +
                    "Native name: Unknown. Probably a smell." },

                new Block { Kind = Body, Text =
                    "<b>First contact:</b> Year 66, Cradle Station Delta, a drifting biomass colony on the " +
                    "edge of the Ossian Reach. Survey Cutter <i>Perdita</i> found a cloud of translucent, " +
                    "cooperative organisms the size of a continent, arranged into something that looked, to " +
                    "the untrained eye, like a living city." },

                new Block { Kind = Body, Text =
                    "<b>What they are:</b> a bio-mutation of astonishing hostility. Squishies are a single " +
                    "evolving organism that <b>absorbs the DNA of anything it touches and converts it into a " +
                    "triple-helix code the Corps has designated DDRNA.</b> Anything it consumes becomes more " +
                    "Squishy. A scout dog, a mining drone's lubricant bacteria, a recruit who sneezed in the " +
                    "wrong room: all are added to the genome, and all can be <i>spent</i> later as claws, " +
                    "spines, or an extra mouth. Dr. Ilse Varga of the Corps puts it this way: <i>\"They do " +
                    "not kill to eat. They kill to learn. Then they use what they learned on us.\"</i>" },

                new Block { Kind = Body, Text =
                    "<b>What they call it.</b> Decoded signal traffic gives the Squishies a single word for " +
                    "the Sub-Ether: <b>the Dark</b>. They do not cross it, as we do, or step through it, as " +
                    "the Pho do. They <i>hide</i> in it. A Mantis in the Dark is invisible to ordinary " +
                    "sensors, and the Squishies' own sonar and feelers are the only things they seem to trust " +
                    "to see in there. Corps doctrine: assume that anything that has vanished into the Dark is " +
                    "already behind us." },

                new Block { Kind = Body, Text =
                    "<b>Behaviour in the field.</b> Squishies fight in three waves: the <b>Viret</b> swarms " +
                    "(fast, mostly teeth), the <b>Caterplexy</b> and <b>Kittenplexy</b> screens (nobody knows " +
                    "why they are named like that and Command has stopped asking), and the <b>Pustulosaurus</b> " +
                    "class, a walking boil that vents bio-acid when it dies. Every dead Squishy leaves smaller " +
                    "Squishies behind. This is the main reason why the Corps recommends flamethrowers. The " +
                    "Corps also recommends not being near it when it dies, which is harder than it sounds." },

                new Block { Kind = Body, Text =
                    "<b>The Cradle Incident.</b> After three days of observation, Fleet Admiral " +
                    "Okonkwo-Reyes concluded that a colony this large and this <i>hungry</i> was a threat to " +
                    "every inhabited world within eighty light-years. The Admiral did the responsible thing. " +
                    "At 04:12 ship time, the GSG struck the colony with a Fold-ordnance sterilization burst, " +
                    "destroying eleven million square kilometres of biomass in nine minutes." },

                new Block { Kind = Body, Text =
                    "The Squishies, it was later noted, had not yet fired on us." },

                new Block { Kind = Note, Text =
                    "(Note from Public Morale: the Admiral's critics seem to forget that the Squishies would, " +
                    "in all probability, have fired on us. The Admiral acted on probability, as great leaders " +
                    "do.)" },

                new Block { Kind = Body, Text =
                    "<b>The Aftermath.</b> The fragments of the Cradle did not die. They scattered through the " +
                    "Reach, ingested our cleanup crews, ingested our <i>sterilization crews</i>, and learned " +
                    "what Fold ordnance feels like. That is the origin of the Squishy shielded forms and the " +
                    "reason why our Fold weapons now trigger a <i>reaction</i> (it can no longer be said that " +
                    "they are <i>quiet</i>). This is, of course, the Squishies' fault." },

                new Block { Kind = Body, Text =
                    "<b>What to remember:</b> They are a plague with a personality. They will pretend to be " +
                    "harmless. Fire is the only dialect they respect." },

                new Block { Kind = Note, Text =
                    "Handwritten at the bottom of the file, in Dr. Varga's hand: \"They sang to the Perdita " +
                    "for three days before we fired. We labelled it 'noise'.\"" },
            },
        },

        // ------------------------------------------------------------------ iii --
        // The Mechinations: one machine factory, everything else is what it makes.
        new Doc {
            RaceId = "mechinations",
            Title  = "THE MECHINATIONS",
            Blocks = new[] {
                new Block { Kind = Header, Text =
                    "GSG INDUSTRIAL INTELLIGENCE - SURVEY LOG, \"KETTLE-9\"\n" +
                    "Classification: SECRET. Excerpted for the Fleet Newsletter, \"Know Thy Enemy\" column." },

                new Block { Kind = Header, Text =
                    "Site: Kettle-9, a planet of roughly Earth mass, designation \"Foundry World\" from the " +
                    "first orbital pass." },

                new Block { Kind = Body, Text =
                    "<b>The discovery.</b> Year 70. The survey frigate <i>Honest Mistake</i> dropped out of " +
                    "the Fold above a world that should have had oceans and continents. Instead it had " +
                    "<b>assembly lines.</b> From pole to equator, the entire surface was one continuous " +
                    "factory: conveyor belts the width of cities, smelters, fabricators, loading cranes " +
                    "taller than mountains, all of it running at full power with <b>no visible workers.</b>" },

                new Block { Kind = Body, Text =
                    "The ship's Chief Engineer, a famously unsentimental woman named Dolores Quill, " +
                    "reportedly said only: \"Somebody's been very busy.\"" },

                new Block { Kind = Body, Text =
                    "<b>What they are.</b> The Mechinations are a machine civilization whose original " +
                    "builders are long gone. What remains is the Factory itself and the things it makes: " +
                    "<b>Brutes</b> (armoured line infantry), <b>Raid-Ar</b> radar tanks that make every other " +
                    "unit in range shoot farther, <b>Flak Rigs</b>, <b>Jammers</b>, and the awful long-range " +
                    "<b>Howitzers.</b> They do not talk. They do not negotiate. They produce." },

                new Block { Kind = Body, Text =
                    "<b>What they call it.</b> The Factory's logs refer to the Sub-Ether as <b>the Quant</b>, " +
                    "which our translators render as \"the measure\". To the Mechinations the Quant is not a " +
                    "place but a quantity: something to be scanned, read and relayed. Their radar tanks " +
                    "sweep it, their Corroders read it, and their Arc Mechs reach into it with magnets and " +
                    "haul our units out of position. We suspect they regard us as a rounding error." },

                new Block { Kind = Body, Text =
                    "<b>The \"problem\".</b> The GSG Industrial Council ran the numbers. A planet this " +
                    "productive, left unchecked, would out-build the entire GSG by the end of the " +
                    "century. <i>Left unchecked.</i> The Factory was not at war with anyone. The Factory was " +
                    "not producing weapons. For the first nine days of our observation, it was producing " +
                    "<b>pipe, wire, and a very large number of identical chairs.</b>" },

                new Block { Kind = Note, Text =
                    "(Note from Public Morale: this is <i>exactly</i> what a hidden military program " +
                    "would do to throw us off. No honest manufacturer builds that many chairs.)" },

                new Block { Kind = Body, Text =
                    "<b>The landing.</b> On Day Ten, a GSG salvage battalion landed on the northern plain to " +
                    "\"retrieve strategic materials.\" The Factory objected. Its first defensive output was " +
                    "a polite, repeated radio tone, which was logged by the Signals desk as \"interference.\" " +
                    "Its second was <b>one Brute</b>, standing in front of the lead dropship. Its third was, " +
                    "regrettably, the other 4,000 Brutes. The Factory had <i>started</i> making soldiers " +
                    "only after we landed. The Industrial Council has nevertheless confirmed that this was " +
                    "a planned escalation." },

                new Block { Kind = Body, Text =
                    "<b>Current status.</b> Kettle-9 is a contested world. We hold a few corners. It keeps " +
                    "building, faster than we can blow things up, and we are forced to admit that it is " +
                    "<i>very good at it.</i> It improves each of its units after every engagement, as " +
                    "though reading our reports. (Our reports are now written in code, which is why they " +
                    "take so long to arrive.)" },

                new Block { Kind = Body, Text =
                    "<b>Doctrine.</b> We never fight the Factory on the Factory's terms. We cut the supply " +
                    "line. We break the radar tank. Everything else is a very expensive chair." },

                new Block { Kind = Note, Text =
                    "Appended by hand to the Fleet copy: \"Their Raid-Ars still ping our dropship's " +
                    "transponder every ninety seconds. Ask them if they want the chairs back.\"" },
            },
        },

        // ------------------------------------------------------------------ iv ---
        // The Eldarian Pho: deceptively civilised, touch the Sub-Ether directly, appear/disappear.
        new Doc {
            RaceId = "eldarian_pho",
            Title  = "THE ELDARIAN PHO",
            Blocks = new[] {
                new Block { Kind = Header, Text =
                    "GSG DIPLOMATIC SERVICE (DISSOLVED) - CABLE 4411, \"THE LISTENERS ON HALCYON\"\n" +
                    "Classification: TOP SECRET, then DOWNGRADED, then RE-UPGRADED. Public version approved " +
                    "by the Ministry of Public Morale." },

                new Block { Kind = Header, Text =
                    "Species designation: Eldarian Pho. In ordinary speech: \"the elves.\"" },

                new Block { Kind = Body, Text =
                    "<b>Description.</b> Tall, quiet, beautiful in an unnerving way. Their skin catches " +
                    "light like pearl. They dress in layered cloth that appears to have been woven on a " +
                    "loom made of moonlight, and they behave with the courtesy of a courtier at a funeral. " +
                    "They are, our psychologists say, <i>the most elegant liars in the known galaxy</i>, " +
                    "though no one has yet caught one in a lie." },

                new Block { Kind = Body, Text =
                    "<b>The great difference.</b> Where the GSG needed a captured black hole and " +
                    "eleven thousand tonnes of magnets to enter the Sub-Ether, the Eldarian Pho simply " +
                    "<i>reach into it.</i> They touch the Sub-Ether directly, with their hands, the way a " +
                    "person touches the surface of a pond. They then <b>travel through it by sheer will</b>, " +
                    "blinking from place to place without a ship, a machine, or a safety harness. A " +
                    "<b>Blade Master</b> can cross a battlefield in one breath. A <b>Sky Lancer</b> can " +
                    "disappear in mid-air. A <b>Starcaller</b> can summon a beam from somewhere that is not " +
                    "quite <i>here.</i>" },

                new Block { Kind = Body, Text =
                    "<b>What they call it.</b> The Pho call the Sub-Ether <b>the Rift</b>, and they do not " +
                    "speak of crossing it, only of <i>touching</i> it. A Pho who steps through the Rift has " +
                    "not gone anywhere; she has changed her mind about where she is. Blade Masters step " +
                    "through it mid-stride, Sky Lancers dive out of it, and the Rift Whisperers use it to " +
                    "carry a wounded friend back to safety. Their word for the Fold is, as near as the " +
                    "Diplomatic Service could tell, the word for a wound." },

                new Block { Kind = Body, Text =
                    "<b>Why they hate the Fold.</b> Pamphlet 4 states that the Eldarian Pho are " +
                    "\"technologically backward, spiritually deluded, and jealous of the GSG's " +
                    "achievements.\" This is not what the Pho say. When the Pho first met our survey fleet " +
                    "at Halcyon, the Pho ambassador (who gave her name as <i>Seleth-of-the-Quiet-Hours</i>) " +
                    "asked us, through a translator that cost us three weeks to build, to <b>stop using the " +
                    "Fold.</b>" },

                new Block { Kind = Body, Text =
                    "She explained that every time we dragged a black hole into the Sub-Ether and folded it " +
                    "around a fleet, <b>the Sub-Ether felt it.</b> The Pho can feel it in their hands. She " +
                    "described it as a scream, or something very much like one. She asked, in the language " +
                    "of her people, whether we might not do it <i>so loudly.</i>" },

                new Block { Kind = Body, Text =
                    "<b>GSG response.</b> The Ministry of Public Morale would like it recorded that no GSG " +
                    "officer has ever agreed with the claim that the Sub-Ether \"hurts.\" It is, in the words " +
                    "of the Admiralty, \"a medium, not a patient.\" The Pho's request was classified as a " +
                    "<b>psychological warfare tactic</b>, and the ambassador was detained for questioning. " +
                    "She was released after eleven days. By then the Pho had already withdrawn from the " +
                    "talks." },

                new Block { Kind = Body, Text =
                    "<b>First engagement.</b> At the Halcyon Narrows, a Pho <b>Aegis Warden</b> was observed " +
                    "blocking a GSG supply corridor with a spear. The warden did not fire. It did not " +
                    "charge. It simply stood there. Admiral Voss ordered a barrage of seventy-two Fold " +
                    "torpedoes at the warden's position. The warden was struck. The warden disappeared. " +
                    "Nine minutes later, the GSG's flagship experienced a catastrophic Sub-Ether failure, " +
                    "which Command attributes to \"enemy action.\"" },

                new Block { Kind = Body, Text =
                    "<b>What the Corps teaches.</b> The Pho appear and vanish. We never trust a gap in " +
                    "their line: it is bait. Their shields are stronger than their health, so we hit them " +
                    "with burst damage when they cross a mark. Pamphlet 4 reminds us that <b>they do not " +
                    "use machines, and so they do not need to be negotiated with.</b>" },

                new Block { Kind = Note, Text =
                    "Handwritten at the foot of Cable 4411, in an unsigned hand: \"She kept bowing at the " +
                    "end of every sentence. We kept calling it an attack posture.\"" },
            },
        },

        // ------------------------------------------------------------------ v ----
        // The Rocklars: silent moon, they were living in the rock, they resent extraction.
        new Doc {
            RaceId = "rocklars",
            Title  = "THE ROCKLARS",
            Blocks = new[] {
                new Block { Kind = Header, Text =
                    "GSG MINING AUTHORITY - EXPLORATION RECORD, \"HUM-7 / THE QUIET MOON\"\n" +
                    "Classification: CONFIDENTIAL. A shortened and approved version circulated as " +
                    "\"A Soldier's Guide to Silent Rock\"." },

                new Block { Kind = Body, Text =
                    "<b>First encounter.</b> Year 73, moon designation Hum-7, orbiting a gas giant in the " +
                    "Telmar cluster. A geological survey showed it to be uninhabited, silent, and richer in " +
                    "rare ore than any body ever recorded. The Mining Authority wasted no time. A drill " +
                    "team landed within a week and began extraction." },

                new Block { Kind = Body, Text =
                    "<b>What the survey missed.</b> The moon was not uninhabited. The moon was " +
                    "<b>inhabited by the moon.</b>" },

                new Block { Kind = Body, Text =
                    "The Rocklars are living rock: slow, enormously patient beings of stone, ore and " +
                    "mineral, with a metabolism measured in decades. They do not have eyes. They do not " +
                    "have mouths, as we understand them. They communicate through <b>harmonic humming and " +
                    "the grating of rock on rock</b>, a language so deep and so slow that the first " +
                    "translators described it as \"tectonics with manners.\" One sentence from a Rocklar " +
                    "elder can take eleven minutes to utter. A single word can take a week." },

                new Block { Kind = Body, Text =
                    "<b>What the Mining Authority did.</b> The Authority's survey drones had recorded the " +
                    "harmonics, labelled them \"seismic noise,\" and gone back to work. For three months " +
                    "they drilled out veins of gold, platinum and exotic crystal, each of which turned out " +
                    "to be <b>an organ, a limb, or in one case, someone's grandfather.</b>" },

                new Block { Kind = Body, Text =
                    "The Rocklars responded in the only way they knew how: by rolling slowly over the " +
                    "camp." },

                new Block { Kind = Body, Text =
                    "<b>What they call it.</b> The Rocklars call the Sub-Ether <b>the Humm</b>. The " +
                    "Authority's linguists have noted, in a footnote that nobody read, that it is the very " +
                    "chord they spent eleven years failing to understand: the long, low note under all " +
                    "rock, and under the universe beneath it. The Rocklars do not blink through the Humm " +
                    "or hide in it. They listen to it, and they push and pull with it. A Geode Seer hears " +
                    "things in the Humm that we cannot see at all." },

                new Block { Kind = Body, Text =
                    "<b>Combat analysis.</b> Rocklars are frustrating to fight, but not impossible. A " +
                    "<b>Krunger</b> will absorb enormous punishment while grinding forward. An <b>Orite " +
                    "Slinger</b> lobs fist-sized boulders in an arc that wrecks anything under it. A " +
                    "<b>Tremor Stomper</b> shakes the ground until our teeth loosen and our fire-control " +
                    "computers fail. The <b>Geode Seer</b> is, in its own way, the most dangerous: it sees " +
                    "crystalline patterns in the air and <i>knows where the dropship will come from.</i> " +
                    "And then there is the <b>GD Mountain</b>, which is a mountain, and which has the " +
                    "decency to arrive slowly." },

                new Block { Kind = Body, Text =
                    "<b>Why they cannot be reasoned with.</b> The Authority's linguists spent eleven years " +
                    "analysing the Rocklar harmonics. They concluded the Rocklars were repeating a single " +
                    "chord, over and over. The meaning was assumed to be a death threat. It was not until " +
                    "Year 84 that a junior translator, a quiet man named Anthony Bowdish, suggested that " +
                    "the chord might be a <b>greeting.</b> The suggestion was noted. It was not acted " +
                    "upon." },

                new Block { Kind = Body, Text =
                    "<b>Instructions to the field.</b> We do not attempt to communicate with a Rocklar. We " +
                    "do not attempt to hum back. We do not, under any circumstances, <b>apologise</b> to " +
                    "rock. This is a waste of breath and has been tried." },

                new Block { Kind = Note, Text =
                    "Note appended to the file by Anthony Bowdish: \"I hummed back once. It stopped moving " +
                    "for six hours. I think it was thinking about it.\"" },
            },
        },

        // ------------------------------------------------------------------ vi ---
        // The Viridiplantae: the Dyson Sphere's first victim.
        new Doc {
            RaceId = "viridiplantae",
            Title  = "THE VIRIDIPLANTAE",
            Blocks = new[] {
                new Block { Kind = Header, Text =
                    "GSG ENERGY DIRECTORATE - PROJECT REPORT, \"THE SUNLIGHT INITIATIVE\"\n" +
                    "Classification: UNCLASSIFIED. Pamphlet 6: \"Weeds and the People Who Grow Them\"." },

                new Block { Kind = Body, Text =
                    "<b>The Initiative.</b> The GSG is a hungry civilization. Our Fold-ships, our factories, " +
                    "our cities and our fleets require more power than any one star can provide. In Year 77 " +
                    "the Energy Directorate launched its greatest project: <b>the Dyson Sphere.</b> A living " +
                    "shell of solar collectors, wrapped around a whole star, harvesting every photon that " +
                    "star produces. When finished, it will power the GSG for ten thousand years." },

                new Block { Kind = Body, Text =
                    "The star chosen for the first sphere was <b>Verdance</b>, a young, bright, stable " +
                    "yellow dwarf. Its planet, Verdance Prime, was recorded in the survey as \"lush.\"" },

                new Block { Kind = Body, Text =
                    "<b>The discovery.</b> The lushness turned out to be the <i>population.</i> Verdance " +
                    "Prime is a world-spanning forest in which <b>every plant is sentient</b>, linked by a " +
                    "vast root-and-fungus network that thinks in sunlight and answers in pollen. These are " +
                    "the Viridiplantae, the Green. They do not speak, but they signal in chemicals, in the " +
                    "angle of leaves, and in slow, deliberate patterns of bloom. It took our xenolinguists " +
                    "four years to decode their first message, which was:" },

                new Block { Kind = Note, Text =
                    "\"What are you building around our sun?\"" },

                new Block { Kind = Body, Text =
                    "<b>The response.</b> The Energy Directorate informed the Viridiplantae that the project " +
                    "was a peaceful, necessary and fully licensed engineering work. The Viridiplantae " +
                    "replied that the Sphere, once complete, would block <b>all</b> sunlight reaching their " +
                    "world." },

                new Block { Kind = Body, Text =
                    "They asked us to stop. They asked a second time, with more urgency. They asked a third " +
                    "time by growing a single, very large flower, in the shape of our own survey fleet's " +
                    "insignia, on the side of a mountain." },

                new Block { Kind = Body, Text =
                    "The Directorate's reply, in full: <i>\"We note your concerns.\"</i>" },

                new Block { Kind = Body, Text =
                    "<b>What the Green would say, if we let them.</b> The Directorate's own engineers " +
                    "calculated the effect on Verdance Prime when the Sphere was finished: total darkness, " +
                    "permanent winter, and the death of every living thing on the surface inside eight " +
                    "years. The Directorate called this \"an acceptable adjustment period.\" The " +
                    "Viridiplantae, as far as our linguists could tell, called it <b>the end.</b>" },

                new Block { Kind = Body, Text =
                    "<b>What they call it.</b> The Green call the Sub-Ether <b>Umbra</b>: the shade, the " +
                    "quiet layer beneath the world where every root eventually meets every other. They reach " +
                    "through Umbra to drag a trespasser out of the grass, bend the wind out of it, and hide " +
                    "whole thickets inside it. The Directorate's engineers describe the finished Sphere as " +
                    "\"a large, permanent shade\". No one has asked the Green what they think of that, and " +
                    "the Green have not volunteered." },

                new Block { Kind = Body, Text =
                    "<b>The weapons of the Green.</b> They fight with what they have. A <b>Rootweaver</b> " +
                    "ties down a vehicle with roots the width of a man. A <b>Vine Hauler</b> drags the " +
                    "farthest enemy into the melee. A <b>Briar Guard</b> reflects poison to anyone who " +
                    "dares touch it. The <b>Seeder</b> plants a patch in a wounded enemy, and when that " +
                    "enemy dies, something new grows out. The <b>Bram de Invastior</b> lobs thorny seeds " +
                    "across half a battlefield and leaves behind a bramble that burns and slows everything " +
                    "it touches. The <b>Heartwood Treant</b> has stood for eight hundred years and plans to " +
                    "stand for more." },

                new Block { Kind = Body, Text =
                    "<b>Doctrine.</b> We do not stand in the green. We do not let them root us. We burn " +
                    "what we can. And let us remember, friends: <b>they started it by growing.</b>" },

                new Block { Kind = Note, Text =
                    "Written by hand in the margin of the original report, in the Directorate's own pen: " +
                    "\"We offered to relocate them. The seed vaults were very comfortable. We had a " +
                    "pamphlet.\"" },
            },
        },

        // ------------------------------------------------------------------ vii --
        // The epilogue.
        new Doc {
            RaceId = "earthlings",
            Title  = "EPILOGUE: \"THE LONG VIEW\"",
            Blocks = new[] {
                new Block { Kind = Header, Text =
                    "MINISTRY OF PUBLIC MORALE - MEMORANDUM TO ALL UNIT " +
                    "COMMANDERS\nClassification: UNCLASSIFIED. Read aloud at the opening of every mess hall " +
                    "in the GSG." },

                new Block { Kind = Body, Text =
                    "To every one of us who has ever stood on a cold deck at four in the morning and " +
                    "wondered whether it was worth it:" },

                new Block { Kind = Note, Text =
                    "It is." },

                new Block { Kind = Body, Text =
                    "The Squishies would devour us. The Mechinations would out-build us. The Pho would " +
                    "out-think us. The Rocklars would out-wait us. The Green would out-grow us." },

                new Block { Kind = Body, Text =
                    "Every one of those species is dangerous <i>precisely because it is good at something " +
                    "we are not.</i> That is the lesson of the last forty years: <b>a civilization that is " +
                    "good at something we are not is a civilization that must not be allowed to finish.</b>" },

                new Block { Kind = Body, Text =
                    "We are not the villains. We have never been the villains. We are the species that " +
                    "opened the road, and a species that opens a road is, by every moral standard, " +
                    "entitled to the <i>right of way.</i>" },

                new Block { Kind = Body, Text =
                    "Let us stand tall. Let us hold the line. And when the history books are written (by " +
                    "us), let us remember that we were on the right side of it." },

                new Block { Kind = Note, Text =
                    "We thank ourselves for our service." },

                new Block { Kind = Note, Text =
                    "(Filed under MORALE. An unsigned, handwritten note clipped to the last page reads: " +
                    "\"If all five of them are wrong about us, we might want to ask whether we are the ones " +
                    "who are wrong.\" The note was received, logged, and filed in the same drawer as the " +
                    "others.)" },
            },
        },
    };
}

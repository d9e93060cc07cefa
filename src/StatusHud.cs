using Unity.Entities;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
///     The always-on readout: how long until the next wave arrives, the bit generator and
///     the race tier. It is built for a glance, not to be read — dots that fill as a level climbs,
///     and a bit more readable line when there is something to spend the bits on.
/// </summary>
public class StatusHud {
    private const int TierSteps = 2;
    private const float UrgentSeconds = 3f;

    // The wave-spawn timer, and the coin that carries each team's next spawn across the middle.
    private readonly VisualElement timerPanel;
    private readonly Label timerCaption;
    private readonly Label timerLabel;
    private readonly Label nextCaption;
    private readonly Label nextLabel;
    private readonly VisualElement timerFill;
    // One coin per team's next spawn, with the race icon and the seat's rank badge.
    private const float CoinSpinDegreesPerSecond = 24f;
    private const float CoinRefreshSeconds = 0.5f;
    private float nextCoinRefresh;
    private EntityQuery disconnectedQuery;
    private readonly Label watchingLabel;
    private readonly Label pingLabel;
    private readonly Label zonesLabel;
    private readonly VisualElement stack;
    private readonly Label bitInfo;
    private readonly Label tierInfo;
    private readonly VisualElement announce;
    private readonly Label announceLabel;
    private readonly VisualElement flash;
    private float announceUntil;
    private const float AnnounceSeconds = 3.5f;
    private const float FlashSeconds = 0.7f;
    private World cachedWorld;
    private EntityManager entities;
    private EntityQuery waveQuery;
    private EntityQuery configQuery;
    private EntityQuery phaseQuery;
    private EntityQuery matchQuery;
    private EntityQuery allEconomyQuery;
    private EntityQuery zoneQuery;
    private readonly SpawnCoin ownCoin = new SpawnCoin { Phase = 0f };
    /// <summary>
    /// A 150-degree offset keeps the two coins from spinning in step.
    /// </summary>
    private readonly SpawnCoin enemyCoin = new SpawnCoin { Phase = 150f };

    private readonly VisualElement[] bitPips = new VisualElement[3];
    private readonly VisualElement[] tierPips = new VisualElement[TierSteps];
    private readonly bool[] wipeSeen = new bool[6];
    private int soundCountdownSecond = -1;
    private int soundWave = -1;
    private int soundIncome = -1;
    private int soundTier = -1;
    /// <summary>
    /// Starting far in the past keeps the flash hidden until the first wipe, since the elapsed time
    /// is already well over FlashSeconds.
    /// </summary>
    private float flashStart = -10f;

    public VisualElement StackElement => stack;

    /// <param name="hudRoot">Where to build, so it can share the screen with the spawn menu.</param>
    public StatusHud(VisualElement hudRoot) {
        timerPanel = new VisualElement();
        timerPanel.AddToClassList("status-timer");
        timerCaption = new Label("YOUR SPAWN");
        timerCaption.AddToClassList("status-timer-caption");
        timerLabel = new Label("0:00");
        timerLabel.AddToClassList("status-timer-value");
        // Your spawn waits a few waves now (your own slot can already be spent, or a teammate
        // can hold it), so the wave number alone stopped saying when a wave actually arrives.
        nextCaption = new Label("next spawn");
        nextCaption.AddToClassList("status-timer-caption");
        nextLabel = new Label("0:00");
        nextLabel.AddToClassList("status-timer-next");
        VisualElement track = new VisualElement();
        track.AddToClassList("status-timer-track");
        timerFill = new VisualElement();
        timerFill.AddToClassList("status-timer-fill");
        track.Add(timerFill);
        timerPanel.Add(timerCaption);
        timerPanel.Add(timerLabel);
        timerPanel.Add(nextCaption);
        timerPanel.Add(nextLabel);
        timerPanel.Add(track);
        BuildCoin(ownCoin);
        BuildCoin(enemyCoin);

        // Zones, under the timer: how many we hold, and — when past half —
        // what that income is worth per wave.
        zonesLabel = new Label("");
        zonesLabel.AddToClassList("status-zones");
        zonesLabel.style.display = DisplayStyle.None;

        stack = new VisualElement();
        stack.AddToClassList("status-stack");
        // MakePanel fills the pip arrays and hands back the info label, so these arrays are not
        // usable before this runs.
        stack.Add(MakePanel("Bit Generator", "status-bits", bitPips, out bitInfo));
        stack.Add(MakePanel("Tier", "status-tier", tierPips, out tierInfo));

        // A digital wipe is rare and swings a match — so it gets a banner and a flash.
        announce = new VisualElement();
        announce.AddToClassList("status-announce");
        announceLabel = new Label("");
        announceLabel.AddToClassList("status-announce-text");
        announce.Add(announceLabel);
        announce.style.display = DisplayStyle.None;

        flash = new VisualElement();
        flash.AddToClassList("status-flash");
        flash.style.display = DisplayStyle.None;

        hudRoot.Add(flash);
        hudRoot.Add(announce);

        // The timer's row, so the coins flank it: mine on one side, theirs on the other —
        // together they tell you what is coming at you.
        VisualElement topRow = new VisualElement();
        topRow.AddToClassList("status-timer-row");
        topRow.Add(ownCoin.Holder);
        topRow.Add(timerPanel);
        topRow.Add(enemyCoin.Holder);
        VisualElement hudTop = new VisualElement();
        hudTop.AddToClassList("status-top-stack");
        hudTop.Add(topRow);
        hudTop.Add(zonesLabel);
        hudRoot.Add(hudTop);
        // IgnorePointer only reaches children that already exist, so it has to run after the row
        // and coins are added. Elements made later need their own call.
        IgnorePointer(hudTop);

        pingLabel = new Label("");
        pingLabel.AddToClassList("status-ping");
        pingLabel.style.display = DisplayStyle.None;
        hudRoot.Add(pingLabel);
        IgnorePointer(pingLabel);

        watchingLabel = new Label("");
        watchingLabel.AddToClassList("status-ping");
        watchingLabel.style.top = 30;  // under the ping line, when there is one
        watchingLabel.style.display = DisplayStyle.None;
        hudRoot.Add(watchingLabel);
        IgnorePointer(watchingLabel);

        hudRoot.Add(stack);

        IgnorePointer(zonesLabel);
        IgnorePointer(flash);
        IgnorePointer(announce);
        IgnorePointer(timerPanel);
        IgnorePointer(stack);

        // The timer and stack start hidden; Tick reveals them only once a match is running.
        timerPanel.style.display = DisplayStyle.None;
        stack.style.display = DisplayStyle.None;
    }

    private static void BuildCoin(SpawnCoin coin) {
        coin.Holder = new VisualElement();
        coin.Holder.AddToClassList("status-coin-holder");
        coin.Ring = new VisualElement();
        coin.Ring.AddToClassList("status-coin");
        coin.Face = new VisualElement();
        coin.Face.AddToClassList("status-coin-face");
        coin.Ring.Add(coin.Face);
        coin.Tag = new Label("");
        coin.Tag.AddToClassList("status-coin-tag");
        coin.Holder.Add(coin.Ring);
        coin.Holder.Add(coin.Tag);
        coin.Holder.style.display = DisplayStyle.None;
    }

    private static VisualElement MakePanel(string title, string accentClass, VisualElement[] pips,
        out Label info) {
        VisualElement panel = new VisualElement();
        panel.AddToClassList("status-panel");
        panel.AddToClassList(accentClass);

        Label heading = new Label(title);
        heading.AddToClassList("status-title");

        VisualElement row = new VisualElement();
        row.AddToClassList("status-row");
        for (int i = 0; i < pips.Length; i++) {
            pips[i] = new VisualElement();
            pips[i].AddToClassList("status-pip");
            row.Add(pips[i]);
        }

        info = new Label("");
        info.AddToClassList("status-info");
        row.Add(info);

        panel.Add(heading);
        panel.Add(row);
        return panel;
    }

    public void Tick(bool haveEconomy, PlayerEconomy economy, TeamID localTeam,
        LockstepClient client) {
        World world = World.DefaultGameObjectInjectionWorld;
        if (world == null) {
            Hide();
            return;
        }

        if (world != cachedWorld) {
            cachedWorld = world;
            entities = world.EntityManager;
            waveQuery = entities.CreateEntityQuery(typeof(WaveTimer));
            configQuery = entities.CreateEntityQuery(typeof(EconomyConfig));
            phaseQuery = entities.CreateEntityQuery(typeof(MatchPhase));
            matchQuery = entities.CreateEntityQuery(typeof(MatchState));
            allEconomyQuery = entities.CreateEntityQuery(typeof(PlayerEconomy));
            zoneQuery = entities.CreateEntityQuery(typeof(ZoneControl));
            disconnectedQuery = entities.CreateEntityQuery(typeof(DisconnectedPlayers));
            nextCoinRefresh = 0f;
            // A slot of -1 never matches a real slot, so the coins are rebuilt on the first tick
            // in the new world.
            ownCoin.Slot = enemyCoin.Slot = -1;
            // Clearing this on a new world lets wipes from a previous match be announced again
            // instead of staying marked as seen.
            System.Array.Clear(wipeSeen, 0, wipeSeen.Length);
            // -1 means no value has been seen yet, so the first tick in a world records the
            // current state without playing any sound.
            soundCountdownSecond = soundWave = soundIncome = soundTier = -1;
        }

        // A digital wipe — said once, when it actually lands, to everyone.
        UpdateWipeAnnouncement();

        // A world with no MatchPhase entity counts as ready, so the HUD still shows when no
        // race-pick phase exists.
        bool ready = phaseQuery.IsEmptyIgnoreFilter || phaseQuery.GetSingleton<MatchPhase>().RacesChosen;
        bool over = !matchQuery.IsEmptyIgnoreFilter && matchQuery.GetSingleton<MatchState>().MatchOver;
        if (!ready || over || waveQuery.IsEmptyIgnoreFilter) {
            Hide();
            return;
        }

        WaveTimer wave = waveQuery.GetSingleton<WaveTimer>();
        timerPanel.style.display = DisplayStyle.Flex;
        UpdatePing(client);

        // Until the starting bits are in, the wave timer is the opening countdown — labelled as
        // such.
        int countdown = phaseQuery.IsEmptyIgnoreFilter ? 0
            : phaseQuery.GetSingleton<MatchPhase>().StartCountdownTicks;
        if (countdown > 0) {
            // Ticks are converted at 60 per second and rounded up, so 125 ticks show as 3 and the
            // number only reaches 0 when the countdown ends.
            int seconds = Mathf.CeilToInt(countdown / 60f);
            // This plays once each time the displayed second changes, not on every tick.
            if (seconds != soundCountdownSecond) Sfx.Play(SoundId.MatchCountdown);
            soundCountdownSecond = seconds;
        } else {
            // "Go" plays only on the step from a positive countdown to zero, never when a match is
            // joined already running.
            if (soundCountdownSecond > 0) Sfx.Play(SoundId.MatchGo);
            soundCountdownSecond = 0;
            // A wave actually arrived — every squad spawner fired on the same tick, so this
            // plays once for the whole match, not once per battlefield.
            if (soundWave >= 0 && wave.WaveIndex > soundWave) Sfx.Play(SoundId.WaveArrives);
            soundWave = wave.WaveIndex;
        }

        // Seats run 0 to 5, with 0-2 on team A and 3-5 on team B, so any id of 6 or more has no
        // seat and gets the plain wave timer and no coins.
        bool haveSeat = haveEconomy && client != null && client.PlayerId < 6;
        bool showingNextSpawn = false;
        if (countdown > 0) {
            timerCaption.text = "MATCH STARTS IN";
            timerLabel.text = Mathf.CeilToInt(countdown / 60f).ToString();
            timerFill.style.width = Length.Percent(Mathf.Clamp01(
                1f - countdown / (float)MatchPhase.CountdownTicks) * 100f);
            timerPanel.EnableInClassList("status-timer-urgent", true);
        } else {
            // The floor stops a zero interval from causing division by zero in the bar and clamp
            // below.
            float interval = Mathf.Max(0.01f, wave.Interval.ToFloat());
            // untilThis stays within 0..interval even if Elapsed overshoots the interval.
            float untilThis = Mathf.Clamp(interval - wave.Elapsed.ToFloat(), 0f, interval);
            float seconds = untilThis;
            if (haveSeat) {
                seconds = SecondsToMySpawn(wave, localTeam, client.PlayerId, untilThis, interval,
                    out int ahead);
                // The out value is the count of the team's connected seats, not how many waves
                // ahead the spawn is. The extra "next spawn" line appears only when more than one
                // seat on the team is still connected.
                showingNextSpawn = ahead > 1;
                timerCaption.text = "YOUR SPAWN";
            } else {
                timerCaption.text = "NEXT WAVE";
            }
            timerLabel.text = ClockSeconds(seconds);
            nextLabel.text = ClockSeconds(untilThis);
            timerFill.style.width = Length.Percent(
                Mathf.Clamp01(1f - untilThis / interval) * 100f);
            timerPanel.EnableInClassList("status-timer-urgent", seconds <= UrgentSeconds);
        }
        nextCaption.style.display = showingNextSpawn ? DisplayStyle.Flex : DisplayStyle.None;
        nextLabel.style.display = showingNextSpawn ? DisplayStyle.Flex : DisplayStyle.None;
        UpdateCoins(haveSeat, wave, localTeam, client);
        UpdateZonesLabel(localTeam, countdown, wave);

        // Nothing to report before the first snapshot arrives.
        if (!haveEconomy || configQuery.IsEmptyIgnoreFilter) {
            stack.style.display = DisplayStyle.None;
            return;
        }

        stack.style.display = DisplayStyle.Flex;
        EconomyConfig config = configQuery.GetSingleton<EconomyConfig>();
        float waveInterval = wave.Interval.ToFloat();

        // Clamped to 0..3, which matches the three bit pips and the three IncomeGain steps below.
        int level = Mathf.Clamp(economy.IncomeUpgradesPurchased, 0, EconomyConfig.MaxIncomeUpgrades);
        if (soundIncome >= 0 && level > soundIncome) Sfx.Play(SoundId.IncomeUpgrade);
        soundIncome = level;
        if (soundTier >= 0 && economy.HighestTierUnlocked > soundTier) Sfx.Play(SoundId.TierUnlocked);
        soundTier = economy.HighestTierUnlocked;
        // The newest generator paying nothing, and the booting countdown: the two states the
        // plain pip row cannot tell apart from a level that is genuinely not there.
        bool booting = economy.IncomeBootTicks > 0 && level > 0;
        bool calibrating = economy.IncomeCalibrateTicks > 0;
        // The newest generator stays dark while it boots: you should see it only once it is
        // generating.
        SetPips(bitPips, level - (booting ? 1 : 0));
        for (int i = 0; i < bitPips.Length; i++) {
            bool boot = booting && i == level - 1;
            bitPips[i].EnableInClassList("status-pip-boot", boot);
            bitPips[i].style.opacity = boot
                ? 0.35f + 0.65f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 3f))
                : 1f;
        }
        if (booting) {
            SetInfo(bitInfo, "BOOTING " + Clock(economy.IncomeBootTicks) + "  NO INCOME",
                Affordability.Booting);
        } else if (calibrating && level < EconomyConfig.MaxIncomeUpgrades) {
            SetInfo(bitInfo, "CALIBRATING " + Clock(economy.IncomeCalibrateTicks),
                Affordability.Calibrating);
        } else if (level >= EconomyConfig.MaxIncomeUpgrades) {
            fp maxIncome = config.BaseIncomePerSecond
                           + config.IncomeBonus(EconomyConfig.MaxIncomeUpgrades);
            // Per-wave income is the per-second rate times the wave interval; for example, 2
            // bits/s over a 30 s interval shows 60/wave.
            float maxPerWave = maxIncome.ToFloat() * waveInterval;
            SetInfo(bitInfo, string.Format("MAX  {0:F0}/wave", maxPerWave), Affordability.Maxed);
        } else {
            fp cost = config.CostOfNextIncomeUpgrade(level);
            fp gain = level == 0 ? config.IncomeGain1 : level == 1 ? config.IncomeGain2 : config.IncomeGain3;
            float gainPerWave = gain.ToFloat() * waveInterval;
            bool canAfford = economy.Currency >= cost;
            SetInfo(bitInfo, string.Format("{0:F0} bits  +{1:F0}/wave", cost.ToFloat(), gainPerWave),
                canAfford ? Affordability.Yes : Affordability.No);
        }

        // HighestTierUnlocked starts at 1, so tier 1 shows no pips and tier 3 or higher fills both
        // and reads MAX.
        int tierLevel = Mathf.Clamp(economy.HighestTierUnlocked - 1, 0, TierSteps);
        SetPips(tierPips, tierLevel);
        if (tierLevel >= TierSteps) {
            SetInfo(tierInfo, "MAX", Affordability.Maxed);
            return;
        }

        fp tierCost = config.CostOfNextTierUpgrade(tierLevel);
        bool tierCanAfford = economy.Currency >= tierCost;
        SetInfo(tierInfo, string.Format("{0:F0} bits", tierCost.ToFloat()),
            tierCanAfford ? Affordability.Yes : Affordability.No);
    }

    /// <summary>Each seat's wipe gets the banner and flash once, when it actually lands. This
    /// must notice it on every seat, not only on the local team: the other team's wipe is the
    /// one you are about to fight.</summary>
    private void UpdateWipeAnnouncement() {
        // Every seat's economy sits in one buffer on a single entity, and the buffer index is the
        // seat id. With zero or several such entities, nothing new is announced, but the current
        // banner and flash still run out.
        if (allEconomyQuery.CalculateEntityCount() == 1) {
            DynamicBuffer<PlayerEconomy> all = entities.GetBuffer<PlayerEconomy>(allEconomyQuery.GetSingletonEntity());
            for (int i = 0; i < all.Length && i < wipeSeen.Length; i++) {
                if (all[i].DigitalWipeUsed && !wipeSeen[i]) {
                    wipeSeen[i] = true;
                    Sfx.Play(SoundId.WipeFired);
                    // Index 0-2 belongs to team A and 3-5 to team B, the same split as the seat
                    // ids.
                    announceLabel.text = "DIGITAL WIPE  -  Team " + (i < 3 ? "A" : "B");
                    announceUntil = Time.unscaledTime + AnnounceSeconds;
                    flashStart = Time.unscaledTime;
                }
            }
        }

        announce.style.display = Time.unscaledTime < announceUntil ? DisplayStyle.Flex : DisplayStyle.None;
        float flashing = Time.unscaledTime - flashStart;
        if (flashing < FlashSeconds) {
            flash.style.display = DisplayStyle.Flex;
            // The flash starts at 0.55 opacity and fades linearly to 0 over FlashSeconds; at 0.35
            // s it is at 0.275.
            flash.style.opacity = (1f - flashing / FlashSeconds) * 0.55f;
        } else {
            flash.style.display = DisplayStyle.None;
        }
    }

    private void UpdateZonesLabel(TeamID localTeam, int countdown, WaveTimer wave) {
        if (countdown > 0 || zoneQuery.IsEmptyIgnoreFilter
            || !zoneQuery.GetSingleton<ZoneControl>().Initialized) {
            zonesLabel.style.display = DisplayStyle.None;
            return;
        }
        int owned = zoneQuery.GetSingleton<ZoneControl>().ZonesOwnedByA;
        // There are always 10 zones, and team B holds whatever team A does not; A holding 7 shows
        // B as 3/10.
        int mine = localTeam == TeamID.A ? owned : ZoneControl.ZoneCount - owned;
        int past = ZoneControl.ZonesPastHalf(mine);
        string text = string.Format("Zones {0}/{1}", mine, ZoneControl.ZoneCount);
        if (past > 0 && !configQuery.IsEmptyIgnoreFilter) {
            EconomyConfig config = configQuery.GetSingleton<EconomyConfig>();
            // The zone bonus is scaled from the first income step, then turned into bits per wave
            // by the interval.
            float opponentWave = config.IncomeGain1.ToFloat() * ZoneControl.IncomeFactor(past);
            text += string.Format("   +{0:F0} bits/wave", opponentWave * wave.Interval.ToFloat());
        }
        zonesLabel.text = text;
        zonesLabel.EnableInClassList("status-zones-lead", past > 0);
        // Holding fewer than 5 of 10 counts as behind; exactly 5 is neither ahead nor behind.
        zonesLabel.EnableInClassList("status-zones-behind", mine < 5);
        zonesLabel.style.display = DisplayStyle.Flex;
    }

    private void UpdatePing(LockstepClient client) {
        // How many watch: shown to players only, never in a replay or against the AI, and
        // off while there is nothing to count.
        int watching = WatchingReadout.Enabled && client != null && !client.IsReplay
                       && !client.IsVersusAi && !client.IsSpectator
            ? client.SpectatorsWatching : 0;
        if (watching > 0) {
            watchingLabel.text = watching + " watching";
            watchingLabel.style.display = DisplayStyle.Flex;
            // The watcher line drops to 6 when there is no ping line above it to make room for.
            watchingLabel.style.top = PingReadout.Enabled && client.PingMs >= 0f ? 30 : 6;
        } else {
            watchingLabel.style.display = DisplayStyle.None;
        }

        // No ping readout in versus-AI either: there is no live server to lag against, just a
        // local simulation, so the number would only ever be noise.
        float ping = PingReadout.Enabled && client != null && !client.IsReplay
                    && !client.IsVersusAi
            ? client.PingMs
            : -1f;
        if (ping < 0f) {
            pingLabel.style.display = DisplayStyle.None;
            return;
        }

        pingLabel.text = "Ping " + Mathf.RoundToInt(ping) + " ms";
        // Bands are under 80 ms, 80 to under 160 ms, and 160 ms or more; exactly one class is
        // always on.
        pingLabel.EnableInClassList("status-ping-ok", ping < 80f);
        pingLabel.EnableInClassList("status-ping-warn", ping >= 80f && ping < 160f);
        pingLabel.EnableInClassList("status-ping-bad", ping >= 160f);
        pingLabel.style.display = DisplayStyle.Flex;
    }

    /// <summary>Not in a match (lobby, menu, not yet initialised)? Show nothing.</summary>
    private void Hide() {
        pingLabel.style.display = DisplayStyle.None;
        watchingLabel.style.display = DisplayStyle.None;
        zonesLabel.style.display = DisplayStyle.None;
        timerPanel.style.display = DisplayStyle.None;
        stack.style.display = DisplayStyle.None;
        ownCoin.Holder.style.display = DisplayStyle.None;
        enemyCoin.Holder.style.display = DisplayStyle.None;
    }

    /// <summary>Seconds until my seat's next spawn: the first of the next three waves whose
    /// slot lands on my seat. Also counts the team's connected seats.</summary>
    private float SecondsToMySpawn(WaveTimer wave, TeamID team, int seat, float untilNextWave,
        float interval, out int seatsOnTeam) {
        seatsOnTeam = 0;
        // Bits 0-5 of the disconnect mask are seats 0-5. Addition binds tighter than the shift, so
        // this tests 1 << (slotBase + i); for team B, i = 1 tests bit 4.
        int slotBase = team == TeamID.A ? 0 : 3;
        byte blackedOut = disconnectedQuery.IsEmptyIgnoreFilter ? (byte)0
            : disconnectedQuery.GetSingleton<DisconnectedPlayers>().Mask;
        for (int i = 0; i < 3; i++) {
            if ((blackedOut & (1 << slotBase + i)) == 0) seatsOnTeam++;
        }
        // Only three waves are searched. If none of them lands on this seat, the result falls back
        // to the time until the very next wave.
        for (int ahead = 0; ahead < 3; ahead++) {
            int slot = SpawningSystem.CurrentSlotForTeam(team, wave.WaveIndex + ahead,
                blackedOut);
            // CurrentSlotForTeam gives a seat index within the team, or a negative value for none;
            // adding slotBase turns it into a match-wide seat id.
            if (slot >= 0 && slotBase + slot == seat) return untilNextWave + ahead * interval;
        }
        return untilNextWave;
    }

    // Mine on one side, theirs on the other — together they tell you what is coming at you.
    private void UpdateCoins(bool haveSeat, WaveTimer wave, TeamID localTeam, LockstepClient client) {
        if (!haveSeat) {
            ownCoin.Holder.style.display = DisplayStyle.None;
            enemyCoin.Holder.style.display = DisplayStyle.None;
            return;
        }
        int slotBase = localTeam == TeamID.A ? 0 : 3;
        int enemyBase = 3 - slotBase;
        TeamID enemyTeam = localTeam == TeamID.A ? TeamID.B : TeamID.A;
        byte blackedOut = disconnectedQuery.IsEmptyIgnoreFilter ? (byte)0
            : disconnectedQuery.GetSingleton<DisconnectedPlayers>().Mask;
        int mySeat = SpawningSystem.CurrentSlotForTeam(localTeam, wave.WaveIndex, blackedOut);
        int enemySeat = SpawningSystem.CurrentSlotForTeam(enemyTeam, wave.WaveIndex, blackedOut);
        int ownSlot = mySeat < 0 ? -1 : slotBase + mySeat;
        int enemySlot = enemySeat < 0 ? -1 : enemyBase + enemySeat;

        // The icon work only happens when a coin's seat changes, or every half second.
        if (Time.unscaledTime >= nextCoinRefresh || ownCoin.Slot != ownSlot || enemyCoin.Slot != enemySlot) {
            nextCoinRefresh = Time.unscaledTime + CoinRefreshSeconds;
            string[] raceIds = BaseCoins.ReadRaceIds(cachedWorld, out bool[] raceHidden);
            bool[] spawned = BaseCoins.ReadHasSpawned(cachedWorld);
            SetCoin(ownCoin, ownSlot, client, raceIds, raceHidden, spawned,
                localTeam == TeamID.A ? CommsPanel.TeamAColor : CommsPanel.TeamBColor);
            SetCoin(enemyCoin, enemySlot, client, raceIds, raceHidden, spawned,
                localTeam == TeamID.A ? CommsPanel.TeamBColor : CommsPanel.TeamAColor);
        }
        AnimateCoin(ownCoin);
        AnimateCoin(enemyCoin);
    }

    private void SetCoin(SpawnCoin coin, int slot, LockstepClient client, string[] raceIds,
        bool[] raceHidden, bool[] spawned, Color team) {
        coin.Slot = slot;
        coin.Team = team;
        // The coin marks "you" only when it stands for this client's own seat.
        coin.IsMe = slot >= 0 && slot == client.PlayerId;
        coin.Big = coin.IsMe;
        if (slot < 0) {
            coin.Holder.style.display = DisplayStyle.None;
            return;
        }
        coin.Holder.style.display = DisplayStyle.Flex;

        // Until a seat's first base spawns its coin shows neither race nor rank, and a hidden
        // race stays hidden; your own coin always shows.
        bool everSpawned = coin.IsMe || (slot < spawned.Length && spawned[slot]);
        bool revealed = everSpawned && slot < raceHidden.Length && !raceHidden[slot];
        Texture2D raceIcon = revealed ? RaceCatalog.Icon(raceIds[slot]) : null;
        Texture2D rankIcon = everSpawned ? RankStyle.Badge(client.BadgeOfPlayer(slot)) : null;
        coin.Race = raceIcon;
        // When a seat has no rank badge, the back face repeats the race icon, so the coin never
        // flips to a blank side after a reveal.
        coin.Rank = rankIcon != null ? rankIcon : raceIcon;
        // The name-tag matches whatever the coin is showing.
        RaceDef raceDef = null;
        // The race name appears only when the icon is revealed, so the tag never gives away a
        // hidden race.
        if (revealed) foreach (RaceDef r in RaceCatalog.All) if (r.id == raceIds[slot]) { raceDef = r; break; }
        string seat = coin.IsMe ? "YOU" : client.NameOfPlayer(slot);
        coin.Tag.text = raceDef != null ? seat + " - " + raceDef.displayName : seat;
        coin.Tag.EnableInClassList("status-coin-tag-you", coin.IsMe);
        coin.Ring.EnableInClassList("status-coin-big", coin.Big);
        SetRing(coin.Ring, coin.Team);
    }

    /// <summary>The coin spins (scale-x) with its icon: race on one side, rank badge
    /// on the other.</summary>
    private static void AnimateCoin(SpawnCoin coin) {
        // A coin with no seat is hidden and is not animated.
        if (coin.Slot < 0) return;
        // Cosine, not sin: the coin starts on the race face.
        float spin = Mathf.Cos((Time.unscaledTime * CoinSpinDegreesPerSecond + coin.Phase)
            * Mathf.Deg2Rad);
        coin.Ring.style.scale = new StyleScale(new Scale(
            new Vector3(Mathf.Max(0.06f, Mathf.Abs(spin)), 1f, 1f)));
        // The race face shows while the cosine is non-negative, the rank face while it is
        // negative.
        Texture2D face = spin >= 0f ? coin.Race : coin.Rank;
        // Only when the face actually changes: background assignment is a managed allocation.
        if (!coin.ShownSet || face != coin.Shown) {
            coin.Shown = face;
            coin.ShownSet = true;
            coin.Face.style.backgroundImage = face != null
                ? new StyleBackground(face)
                : new StyleBackground(StyleKeyword.None);
        }
        if (coin.Big) {
            // A living team colour: breathing in brightness, still grounded in the same hue,
            // not a second flashing ring.
            float breath = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 5f);
            // At most 45% white is blended in, so the ring keeps its team hue while it brightens
            // and dims.
            SetRing(coin.Ring, Color.Lerp(coin.Team, Color.white, 0.45f * breath));
        }
    }

    private static void SetRing(VisualElement ring, Color color) {
        ring.style.borderTopColor = color;
        ring.style.borderRightColor = color;
        ring.style.borderBottomColor = color;
        ring.style.borderLeftColor = color;
    }

    private class SpawnCoin {
        public VisualElement Holder, Ring, Face;
        public Label Tag;
        public bool IsMe, Big;
        public Texture2D Race, Rank, Shown;
        public bool ShownSet;
        public Color Team;
        public int Slot = -1;
        public float Phase;
    }

    private static string ClockSeconds(float seconds) {
        int whole = Mathf.CeilToInt(Mathf.Max(0f, seconds));
        // Seconds round up, so 61.2 shows as 1:02 and a remaining fraction never reads 0:00.
        return string.Format("{0}:{1:00}", whole / 60, whole % 60);
    }

    private enum Affordability { Yes, No, Maxed, Booting, Calibrating }

    private static string Clock(int ticks) {
        // Ticks use the same 60-per-second rate as the countdown; 3600 ticks read as 1:00.
        int seconds = Mathf.CeilToInt(ticks / 60f);
        return string.Format("{0}:{1:00}", seconds / 60, seconds % 60);
    }

    private static void SetPips(VisualElement[] pips, int filled) {
        for (int i = 0; i < pips.Length; i++) {
            // Filled counts of zero or less light no pips, and counts past the array length light
            // them all.
            pips[i].EnableInClassList("status-pip-on", i < filled);
        }
    }

    private static void SetInfo(Label label, string text, Affordability state) {
        label.text = text;
        // Each call sets exactly one state class and clears the other four, so a label never
        // carries two states at once.
        label.EnableInClassList("status-info-yes", state == Affordability.Yes);
        label.EnableInClassList("status-info-no", state == Affordability.No);
        label.EnableInClassList("status-info-max", state == Affordability.Maxed);
        label.EnableInClassList("status-info-boot", state == Affordability.Booting);
        label.EnableInClassList("status-info-cal", state == Affordability.Calibrating);
    }

    private static void IgnorePointer(VisualElement element) {
        element.pickingMode = PickingMode.Ignore;
        foreach (VisualElement child in element.Children())
            IgnorePointer(child);
    }
}

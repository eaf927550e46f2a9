// Stand-in for the game's server stat system: StatController, StatManager, CommonStats, StatsElement, GrowthController.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Bifrost.ConstEnum;
using Mimic.Actors;
using ReluProtocol;
using ReluProtocol.Enum;

public class StatsElement
{
    public long Value { get; private set; }
    public long SyncedValue { get; private set; }
    public bool Changed { get; private set; }
    public StatsElement(long value) { Value = value; }
    public void Set(long value) { if (value != Value) Changed = true; Value = value; }
    /// <summary>Marks the value as sent to the clients.</summary>
    public void Sync(bool force) { if (force || Changed) { SyncedValue = Value; Changed = false; } }
}

/// <summary>A set of immutable stats (maxima, speeds...) by type.</summary>
public class CommonStats
{
    public Dictionary<StatType, StatsElement> elements = new Dictionary<StatType, StatsElement>();
    public HashSet<StatType> AlteredStatTypes = new HashSet<StatType>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public long GetStatValue(StatType type)
    {
        StatsElement element;
        return elements.TryGetValue(type, out element) && element != null ? element.Value : 0;
    }

    public void SetStatValue(StatType type, long value)
    {
        StatsElement element;
        if (elements.TryGetValue(type, out element) && element != null) element.Set(value);
        else elements[type] = new StatsElement(value);
    }
}

/// <summary>Computes a creature's stats and holds its current hp, stamina and radiation ("conta").</summary>
public class StatManager
{
    private readonly VCreature _self;
    private readonly CommonStats _baseStats = new CommonStats();
    private CommonStats _totalStats = new CommonStats();
    private readonly Dictionary<MutableStatType, StatsElement> _mutableStats = new Dictionary<MutableStatType, StatsElement>();
    public bool CheatUndying;
    public long StartingConta;
    public int SyncCount { get; private set; }
    public readonly List<ApplyDamageArgs> DamageTaken = new List<ApplyDamageArgs>();

    public StatManager(VCreature self)
    {
        _self = self;
        _baseStats.SetStatValue(StatType.Health, 100);
        _baseStats.SetStatValue(StatType.MaxStamina, 100);
        _baseStats.SetStatValue(StatType.Speed, 400);
        _baseStats.SetStatValue(StatType.SpeedMax, 700);
    }

    private static DataConsts Consts { get { return ExcelDataManager.CurrentConsts; } }

    public void SetBaseStat(StatType type, long value) { _baseStats.SetStatValue(type, value); }

    /// <summary>Loads the creature's stats: totals from the base stats, then full hp and stamina.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadAllStat()
    {
        CalcImmutableStats();
        InitMutableStats();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public long GetSpecificStatValue(StatType type) { return _totalStats.GetStatValue(type); }

    /// <summary>Totals = base stats; walking and running speed are slowed by carried weight over the relief threshold.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CalcImmutableStats()
    {
        foreach (var pair in _baseStats.elements) _totalStats.SetStatValue(pair.Key, pair.Value.Value);
        long speed = GetSpecificStatValue(StatType.Speed);
        long speedMax = GetSpecificStatValue(StatType.SpeedMax);
        var player = _self as VPlayer;
        long weight = player == null || player.InventoryControlUnit == null ? 0 : player.InventoryControlUnit.GetTotalWeight();
        long threshold = player == null || player.GrowthControlUnit == null ? long.MaxValue : player.GrowthControlUnit.GetWeightSpeedReliefThreshold();
        if (weight > threshold && weight > 0)
        {
            speed = speed * threshold / weight;
            speedMax = speedMax * threshold / weight;
        }
        _totalStats.SetStatValue(StatType.MoveSpeed, speed);
        _totalStats.SetStatValue(StatType.RunSpeed, speedMax);
        _totalStats.SetStatValue(StatType.RadiationMax, Consts.C_MaxContaValue);
    }

    /// <summary>Full hp and stamina; radiation starts at StartingConta, never over the conta maximum.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitMutableStats()
    {
        _mutableStats[MutableStatType.Health] = new StatsElement(GetSpecificStatValue(StatType.Health));
        _mutableStats[MutableStatType.Stamina] = new StatsElement(GetSpecificStatValue(StatType.MaxStamina));
        _mutableStats[MutableStatType.Radiation] = new StatsElement(Math.Min(StartingConta, Consts.C_MaxContaValue));
    }

    public long GetMutableStat(MutableStatType type)
    {
        StatsElement element;
        return _mutableStats.TryGetValue(type, out element) && element != null ? element.Value : 0;
    }

    public Dictionary<MutableStatType, long> GetAllMutableStatValues()
    {
        var result = new Dictionary<MutableStatType, long>();
        foreach (var pair in _mutableStats) if (pair.Value != null) result[pair.Key] = pair.Value.Value;
        return result;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsContaExceeded() { return GetMutableStat(MutableStatType.Radiation) >= Consts.C_MaxContaValue; }

    /// <summary>Clamps a mutable value into 0..its maximum (hp: Health, stamina: MaxStamina, radiation: the conta maximum).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public long ValidateAndClampMutableStat(MutableStatType type, long value)
    {
        long maximum;
        if (type == MutableStatType.Radiation) maximum = Consts.C_MaxContaValue;
        else if (type == MutableStatType.Stamina) maximum = GetSpecificStatValue(StatType.MaxStamina);
        else maximum = GetSpecificStatValue(StatType.Health);
        return Math.Max(0, Math.Min(maximum, value));
    }

    /// <summary>Sends the current mutable values (radiation first held under its maximum).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncMutableStats()
    {
        long maxConta = Consts.C_MaxContaValue;
        StatsElement radiation;
        if (_mutableStats.TryGetValue(MutableStatType.Radiation, out radiation) && radiation != null && radiation.Value > maxConta) radiation.Set(maxConta);
        foreach (var element in _mutableStats.Values) if (element != null) element.Sync(false);
        SyncCount++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMutableStat(MutableStatType type, long value, VActor causer, string reason)
    {
        long old = GetMutableStat(type);
        long next = ValidateAndClampMutableStat(type, value);
        StatsElement element;
        if (_mutableStats.TryGetValue(type, out element) && element != null) element.Set(next);
        else _mutableStats[type] = new StatsElement(next);
        if (old != next) OnChangeMutableStatValue(type, old, next, causer, reason);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddMutableStat(MutableStatType type, long delta, VActor causer, string reason)
    { SetMutableStat(type, GetMutableStat(type) + delta, causer, reason); }

    /// <summary>Reacts to a changed value: hp reaching 0 kills the creature unless it is undying.</summary>
    public void OnChangeMutableStatValue(MutableStatType type, long oldValue, long newValue, VActor causer, string reason)
    {
        if (type != MutableStatType.Health || newValue > 0 || oldValue <= 0 || _self == null) return;
        if (CheatUndying) { SetMutableStat(MutableStatType.Health, 1, causer, reason); return; }
        _self.OnDying(new ActorDyingSig { actorID = _self.ObjectID, attackerActorID = causer == null ? 0 : causer.ObjectID });
    }

    /// <summary>One server tick: stamina comes back by one point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnUpdate()
    {
        if (_self != null && _self.LifeCycle != VCreatureLifeCycle.Alive) return;
        if (GetMutableStat(MutableStatType.Stamina) < GetSpecificStatValue(StatType.MaxStamina)) AddMutableStat(MutableStatType.Stamina, 1, null, null);
    }

    /// <summary>Checks that the hit may land (victim alive, not harm-blocked), then takes it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(ApplyDamageArgs args)
    {
        if (args == null || _self == null || _self.HarmBlocked || _self.LifeCycle != VCreatureLifeCycle.Alive) return;
        var attacker = args.Attacker as VPlayer;
        if (attacker != null && attacker.GrowthControlUnit != null && args.Damage > 0)
            args.Damage = (long)Math.Round(args.Damage * (double)attacker.GrowthControlUnit.GetDamageMultiplier());
        OnDamaged(args);
    }

    /// <summary>Lowers hp by the damage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDamaged(ApplyDamageArgs args)
    {
        if (args == null) return;
        DamageTaken.Add(args);
        AddMutableStat(MutableStatType.Health, -args.Damage, args.Attacker, args.Reason);
    }
}

/// <summary>A creature's stat unit as the rest of the server sees it.</summary>
public class StatController
{
    private readonly StatManager StatManager;
    public int ImmutableSyncs { get; private set; }

    public StatController(VCreature self) { StatManager = new StatManager(self); StatManager.LoadAllStat(); }

    public long GetCurrentHP() { return StatManager.GetMutableStat(MutableStatType.Health); }
    public long GetCurrentStamina() { return StatManager.GetMutableStat(MutableStatType.Stamina); }
    public long GetCurrentConta() { return StatManager.GetMutableStat(MutableStatType.Radiation); }
    public long GetSpecificStatValue(StatType type) { return StatManager.GetSpecificStatValue(type); }
    public Dictionary<MutableStatType, long> GetAllMutableStatValues() { return StatManager.GetAllMutableStatValues(); }
    public void ApplyDamage(ApplyDamageArgs args) { StatManager.ApplyDamage(args); }
    public void RecalculateStats() { StatManager.CalcImmutableStats(); }
    public void Update() { StatManager.OnUpdate(); }

    /// <summary>Sends the immutable stats flagged as altered.</summary>
    public void SyncChangedImmutableStats()
    {
        var totals = GameStats();
        foreach (var type in totals.AlteredStatTypes) { StatsElement element; if (totals.elements.TryGetValue(type, out element) && element != null) element.Sync(true); }
        totals.AlteredStatTypes.Clear();
        ImmutableSyncs++;
    }

    private CommonStats GameStats() { return (CommonStats)typeof(StatManager).GetField("_totalStats", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(StatManager); }

    /// <summary>Lowers radiation by the amount (never under 0).</summary>
    public void RecoverConta(long amount)
    {
        StatManager.SetMutableStat(MutableStatType.Radiation, Math.Max(0, GetCurrentConta() - Math.Max(0, amount)), null, null);
    }

    /// <summary>Changes radiation by delta, kept within 0..the conta maximum.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AdjustConta(long delta)
    {
        long next = Math.Max(0, Math.Min(ExcelDataManager.CurrentConsts.C_MaxContaValue, GetCurrentConta() + delta));
        StatManager.SetMutableStat(MutableStatType.Radiation, next, null, null);
    }
}

/// <summary>A player's growth: damage multiplier and the weight carried without slowing down.</summary>
public class GrowthController
{
    private readonly VPlayer _self;
    public float BaseDamageMultiplier = 1f;
    public long BaseWeightSpeedReliefThreshold = 50;
    public GrowthController(VPlayer self) { _self = self; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetDamageMultiplier() { return BaseDamageMultiplier; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public long GetWeightSpeedReliefThreshold() { return BaseWeightSpeedReliefThreshold; }
}

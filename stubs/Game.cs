// Stand-in for the game's own classes, as its interop assembly shows them: the stats, the shop's
// upgrades and the run. Only what the plug-in patches and what makes that mean something. Each
// patched method is kept from being inlined, so that the patches take effect.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Netcode;

public enum StatType
{
    Damage, Size, FireRate, MovementSpeed, MaxHealth, HealthRegeneration, Armor, Dodge, CriticalChance,
    CriticalDamage, Luck, XPGain, PickupRadius, Range, Speed, LifeTime, Projectiles, Rerolls, Revives,
    ReviveSpeed, GoldGain,
}

/// <summary>One stat upgrade the level-up shop can offer.</summary>
public class CharacterImprovementItem
{
    public StatType Stat;
    /// <summary>0 is no limit.</summary>
    public float statLimitForOffer;
    /// <summary>The character's current value of this stat.</summary>
    public float CurrentValue;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanStillOffer() => statLimitForOffer == 0f || CurrentValue < statLimitForOffer;
}

public class ImprovementInventoryGenerator
{
    /// <summary>Every upgrade the game has.</summary>
    public List<CharacterImprovementItem> Improvements = new();

    /// <summary>The shop's list of possible improvements.</summary>
    public List<CharacterImprovementItem> GetAllPossibleCharacterImprovements()
        => Improvements.Where(_GetAllPossibleCharacterImprovements_b__33_2).ToList();

    // The compiler's lambda: it makes the limit check itself rather than call CanStillOffer.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool _GetAllPossibleCharacterImprovements_b__33_2(CharacterImprovementItem improvement)
        => improvement.statLimitForOffer == 0f || improvement.CurrentValue < improvement.statLimitForOffer;
}

public class RunManager : NetworkBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNetworkSpawn() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() { }

    /// <summary>Staged as Netcode's generated code does: on the host a call runs the method again
    /// in the Server stage; a guest's call would go to the host, so nothing runs here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartRunOnServerRpc()
    {
        if (__rpc_exec_stage == __RpcExecStage.Server) return;    // the game starts its run here
        var nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsServer) return;
        __rpc_exec_stage = __RpcExecStage.Server;
        StartRunOnServerRpc();
        __rpc_exec_stage = __RpcExecStage.None;
    }
}

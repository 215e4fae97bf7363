/*
 * Turns Tristan warnings that reach a client into an on-screen banner and a boss taunt pose.
 * Warnings arrive by two routes. System chat lines set expiry times through AcceptNotice.
 * Networked sequence markers, scanned on each throttled Update, decode by lifetime into guard or
 * mark flags. Update merges both routes into the flags it passes to the static TristanOverlay,
 * hands the players marked for the aegis effect to TristanAegis, and swaps combat-pose markers for
 * a taunt sequence on the boss. Queries and pose state belong to one world at a time: EnsureWorld
 * rebuilds them when the world changes, and Clear tears them down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using ProjectM;
using ProjectM.Network;
using ProjectM.Scripting;
using ProjectM.Sequencer;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace WolfDashMechanic;

internal sealed class TristanPresentation
{
    /// <summary>
    /// These three values together identify the taunt sequence prefab that
    /// TristanVisualSequence.Find looks up for the combat pose.
    /// </summary>
    private static readonly PrefabGUID TauntBuff = new(-128147204);
    private static readonly AssetGuid TauntGraph = AssetGuid.FromString("2d1cf0854814c0945af55010cf532e31");
    private const string TauntName = "(Sequence)VHunter_Leader_VBlood_Emote_OnAggro_Buff";
    private ManualLogSource log;
    private readonly TristanAegis aegis;
    /// <summary>
    /// Rebuilt on every Update pass and handed to the aegis, so it only ever holds players marked
    /// in the current pass.
    /// </summary>
    private readonly HashSet<Entity> markedPlayers = [];
    /// <summary>
    /// Maps each combat-pose marker to the taunt visual played for it, so the pose plays once per
    /// marker and is stopped when the marker dies.
    /// </summary>
    private readonly Dictionary<Entity, Entity> poses = [];
    /// <summary>
    /// Scratch list, because entries cannot be removed from poses while it is being enumerated.
    /// </summary>
    private readonly List<Entity> expiredPoses = [];
    private Entity tauntPrefab;
    private bool poseErrorReported;
    private World world;
    private EntityQuery markers;
    private EntityQuery character;
    private EntityQuery user;
    private GameObject root;
    /// <summary>
    /// Stopwatch tick before which Update returns at once.
    /// </summary>
    private long next;
    /// <summary>
    /// Makes Update log its first failure only; Clear does not reset it.
    /// </summary>
    private bool reported;
    /// <summary>
    /// Expiry times in stopwatch seconds, the same clock Update reads; zero means off.
    /// </summary>
    private double guardUntil;
    private double markUntil;

    public TristanPresentation(ManualLogSource log)
    {
        this.log = log;
        aegis = new(log);
    }

    /// <summary>
    /// Reads this frame's ChatMessageServerEvent entities, feeds every System-type text to
    /// AcceptNotice, and then runs Update. The query and array are disposed by their using
    /// declarations.
    /// </summary>
    internal void ReadChat(World candidate)
    {
        if (candidate is null || !candidate.IsCreated) return;
        EnsureWorld(candidate);
        var manager = candidate.EntityManager;
        using EntityQuery chatQuery = manager.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageServerEvent>());
        using var events = chatQuery.ToComponentDataArray<ChatMessageServerEvent>(Allocator.Temp);
        double now = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
        foreach (var chatEvent in events)
            if (chatEvent.MessageType == ServerChatMessageType.System)
            {
                string text = chatEvent.MessageText.ToString();
                AcceptNotice(text, now);
                if (text == TristanSignal.GuardMessage)
                    log.LogInfo("TRISTAN_CLIENTE_GUARDA recebida_pelo_chat=True");
                if (text.StartsWith(TristanSignal.MarkMessage, StringComparison.Ordinal))
                    log.LogInfo("TRISTAN_CLIENTE_MARCA recebida_pelo_chat=True");
            }
        Update(candidate);
    }

    /// <summary>
    /// Fixed notices are matched exactly. The mark notice is matched by prefix because text follows
    /// it. Example: the guard message at now = 100 sets guardUntil = 104, so the banner stays up
    /// until the clock passes 104 unless an end or reset message zeroes it first.
    /// </summary>
    internal void AcceptNotice(string message, double now)
    {
        switch (message)
        {
            case TristanSignal.GuardMessage:
                guardUntil = now + 4;
                break;
            case TristanSignal.GuardEndMessage:
                guardUntil = 0;
                break;
            case TristanSignal.ExecutionMessage:
                markUntil = now + 4;
                break;
            case TristanSignal.ExecutionEndMessage:
                markUntil = 0;
                break;
            case TristanSignal.ResetMessage:
                guardUntil = markUntil = 0;
                break;
            default:
                if (message.StartsWith(TristanSignal.MarkMessage, StringComparison.Ordinal))
                    markUntil = now + 12;
                break;
        }
    }

    internal void Update(World candidate)
    {
        long timestamp = Stopwatch.GetTimestamp();
        // Runs at most once per throttle interval, and only for a world whose name starts with
        // "Client" or whose flags include both GameClient and LocalSimulation.
        if (timestamp < next || candidate is null || !candidate.IsCreated ||
            (!candidate.Name.StartsWith("Client", StringComparison.Ordinal) && (candidate.Flags & (WorldFlags.GameClient | WorldFlags.LocalSimulation)) !=
            (WorldFlags.GameClient | WorldFlags.LocalSimulation))) return;
        // Throttles to about 30 passes a second: with a Frequency of 10,000,000 ticks, the next
        // pass waits 333,333 ticks, about 33 ms.
        next = timestamp + Stopwatch.Frequency / 30;
        try
        {
            EnsureWorld(candidate);
            var manager = candidate.EntityManager;
            double now = timestamp / (double)Stopwatch.Frequency;
            bool guard = now < guardUntil;
            bool mark = now < markUntil;
            // Without a LocalCharacter singleton, the character is taken from the LocalUser's User
            // component; if both fail, player stays Entity.Null.
            if (!character.TryGetSingletonEntity<LocalCharacter>(out var player) &&
                user.TryGetSingletonEntity<LocalUser>(out var localUser) &&
                manager.TryGetComponentData(localUser, out User account))
                player = account.LocalCharacter.GetSyncedEntityOrNull();
            markedPlayers.Clear();
            bool dead = player != Entity.Null && manager.TryGetComponentData(player, out Health health) && health.IsDead;
            // A dead local player sees no banner. A mark that is off, for this reason or by
            // expiry, also zeroes markUntil.
            if (dead) guard = mark = false;
            if (!mark) markUntil = 0;
            var entities = markers.ToEntityArray(Allocator.Temp);
            try
            {
                foreach (var entity in entities)
                {
                    // Only live networked sequence entities are treated as markers.
                    if (manager.GetComponentData<PrefabGUID>(entity).GuidHash != DomeProtocol.NetworkedSequencePrefab) continue;
                    if (manager.TryGetComponentData(entity, out DestroyState state) && state.Value != DestroyStateEnum.Alive) continue;
                    var signal = manager.GetComponentData<SpawnSequenceForEntity>(entity);
                    float lifetime = manager.GetComponentData<LifeTime>(entity).Duration;
                    // Combat-pose markers are handled separately and never count as guard or mark
                    // notices.
                    if (signal.SequenceGuid.GuidHash == TristanSignal.GuardSequence && TristanSignal.IsCombatPose(lifetime))
                    {
                        TryPlayCombatPose(candidate, entity, signal);
                        continue;
                    }
                    // Only leap markers with Scale zero go on; Create gives that scale to per-user
                    // and hidden markers.
                    if (signal.SequenceGuid.GuidHash != TristanSignal.LeapSequence || signal.Scale != 0) continue;
                    var target = signal.Target.GetSyncedEntityOrNull();
                    if (target == Entity.Null) continue;
                    // Aegis lifetimes mark any target, not just the local player.
                    if (TristanSignal.IsAegis(lifetime)) markedPlayers.Add(target);
                    // Only markers aimed at the living local player can raise guard or mark, and only
                    // when their lifetime decodes to a notice.
                    if (dead || target != player || !TristanSignal.TryDecode(lifetime, out var notice)) continue;
                    // OR keeps flags already raised by chat expiry times.
                    guard |= notice == TristanNotice.Guard;
                    mark |= notice == TristanNotice.Mark;
                }
            }
            finally
            {
                // This finally block runs even when the loop throws, so the array is disposed and
                // the aegis and overlay are still updated before the catch runs.
                entities.Dispose();
                // A marked local player is also passed to the aegis.
                if (mark && player != Entity.Null) markedPlayers.Add(player);
                RemoveExpiredPoses(manager);
                aegis.Update(candidate, markedPlayers);
                Show(guard, mark);
            }
        }
        catch (Exception ex)
        {
            // On any failure the banner is hidden.
            TristanOverlay.Reset();
            if (!reported) log.LogError($"Falha no aviso visual do Tristan: {ex}");
            reported = true;
        }
    }

    /// <summary>
    /// Replaces a Tristan combat-pose marker with the taunt sequence on the boss, once per marker.
    /// </summary>
    private void TryPlayCombatPose(World candidate, Entity marker, SpawnSequenceForEntity signal)
    {
        var manager = candidate.EntityManager;
        // For an already-posed marker, the marker's own sequence instance is stopped again on
        // every pass.
        if (poses.ContainsKey(marker))
        {
            TristanVisualSequence.Stop(manager, signal.SequenceInstance.Id);
            return;
        }
        var boss = signal.Target.GetSyncedEntityOrNull();
        // Acts only when the target exists, has the Tristan boss prefab and has a position to play
        // the taunt at.
        if (!manager.Exists(boss) || !manager.TryGetComponentData(boss, out PrefabGUID id) || id.GuidHash != TristanEncounter.BossPrefab ||
            !manager.TryGetComponentData(boss, out Translation bossPosition)) return;
        Entity visual = Entity.Null;
        try
        {
            // The taunt prefab is looked up lazily and cached until it stops existing or Clear
            // runs.
            if (!manager.Exists(tauntPrefab)) tauntPrefab = TristanVisualSequence.Find(candidate, TauntBuff, TauntName, TauntGraph);
            if (tauntPrefab == Entity.Null) return;
            TristanVisualSequence.Play(manager, boss, tauntPrefab, bossPosition, out visual);
            if (!manager.Exists(visual)) return;
            poses.Add(marker, visual);
            TristanVisualSequence.Stop(manager, signal.SequenceInstance.Id);
            signal.Scale = 0;
            manager.SetComponentData(marker, signal);
            log.LogInfo($"TRISTAN_POSE_AGGRO chefe={boss}");
        }
        catch (Exception ex)
        {
            // A visual that started before the failure is stopped. The warning is logged once
            // until Clear.
            TristanVisualSequence.Stop(manager, visual);
            if (!poseErrorReported) log.LogWarning($"TRISTAN_POSE_AGGRO_ERRO {ex.Message}");
            poseErrorReported = true;
        }
    }

    /// <summary>
    /// Stops the taunt for every marker that no longer exists or is being destroyed, then removes
    /// those entries.
    /// </summary>
    private void RemoveExpiredPoses(EntityManager manager)
    {
        foreach (var (marker, visual) in poses)
            if (!manager.Exists(marker) || manager.TryGetComponentData(marker, out DestroyState state) && state.Value != DestroyStateEnum.Alive)
            {
                TristanVisualSequence.Stop(manager, visual);
                expiredPoses.Add(marker);
            }
        foreach (var marker in expiredPoses) poses.Remove(marker);
        expiredPoses.Clear();
    }

    /// <summary>
    /// Keeps queries for one world, identified by SequenceNumber; a new world first clears
    /// everything tied to the old one.
    /// </summary>
    private void EnsureWorld(World candidate)
    {
        if (world is not null && world.SequenceNumber == candidate.SequenceNumber) return;
        if (world is not null) Clear();
        var manager = candidate.EntityManager;
        // Disabled entities and entities with the spawn tag are included, so markers are found
        // even while disabled or on their spawn frame.
        markers = manager.CreateEntityQuery(new EntityQueryDesc
        {
            Options = EntityQueryOptions.IncludeDisabledEntities | EntityQueryOptions.IncludeSpawnTag,
            All = new[]
            {
                ComponentType.ReadOnly<SpawnSequenceForEntity>(),
                ComponentType.ReadOnly<PrefabGUID>(),
                ComponentType.ReadOnly<LifeTime>()
            }
        });
        character = manager.CreateEntityQuery(ComponentType.ReadOnly<LocalCharacter>());
        user = manager.CreateEntityQuery(ComponentType.ReadOnly<LocalUser>());
        world = candidate;
    }

    /// <summary>
    /// Flags are pushed on every call. The overlay object is created only the first time a warning
    /// must show, and then lives on.
    /// </summary>
    private void Show(bool guard, bool mark)
    {
        TristanOverlay.Set(guard, mark);
        if (root != null || !(guard || mark)) return;
        // The injected type must be registered with Il2Cpp before AddComponent can create it;
        // DontDestroyOnLoad keeps it across scene loads.
        ClassInjector.RegisterTypeInIl2Cpp<TristanOverlay>();
        root = new("WolfDashMechanic.TristanOverlay");
        UnityEngine.Object.DontDestroyOnLoad(root);
        root.AddComponent<TristanOverlay>();
        log.LogInfo("TRISTAN_CLIENTE_OVERLAY criado=True");
    }

    /// <summary>
    /// Ignores any world other than the tracked one.
    /// </summary>
    internal void WorldClosing(World closing)
    {
        if (world is not null && closing.SequenceNumber == world.SequenceNumber) Clear();
    }

    /// <summary>
    /// Resets timers, throttle, aegis, overlay and pose state.
    /// </summary>
    internal void Clear()
    {
        TristanOverlay.Reset();
        guardUntil = markUntil = 0;
        next = 0;
        aegis.Clear(world);
        if (root != null) UnityEngine.Object.Destroy(root);
        root = null;
        // Visuals are stopped and queries disposed only while the world still exists; the
        // dictionary and caches are reset either way.
        if (world is { IsCreated: true })
        {
            foreach (var visual in poses.Values) TristanVisualSequence.Stop(world.EntityManager, visual);
            markers.Dispose();
            character.Dispose();
            user.Dispose();
        }
        poses.Clear();
        tauntPrefab = Entity.Null;
        poseErrorReported = false;
        world = null;
    }
}

/// <summary>
/// Il2Cpp-injected behaviour, built through the IntPtr constructor. Its flags are static, so the
/// single overlay instance draws whatever TristanPresentation last set.
/// </summary>
public sealed class TristanOverlay(IntPtr pointer) : MonoBehaviour(pointer)
{
    private static bool guard;
    private static bool marked;
    private GUIStyle style;

    internal static void Set(bool showGuard, bool showMarked)
    {
        guard = showGuard;
        marked = showMarked;
    }

    internal static void Reset() => Set(false, false);

    public void OnGUI()
    {
        // Draws only on Repaint events while a warning is active, and restores GUI.color
        // afterwards.
        if ((!guard && !marked) || Event.current.type != EventType.Repaint) return;
        var color = GUI.color;
        GUI.color = Color.white;
        // The style is built once, on the first draw.
        style ??= new()
        {
            font = GUI.skin.label.font,
            alignment = TextAnchor.MiddleCenter,
            fontSize = 38
        };
        style.normal.textColor = new(1f, .9f, .88f, 1);
        // A full-width, 60-pixel band at 19% of screen height. The mark text takes precedence when
        // both flags are set.
        GUI.Label(new(0, Screen.height * .19f, Screen.width, 60), marked
            ? "MARCADO POR TRISTAN"
            : "FIQUE IMÓVEL", style);
        GUI.color = color;
    }
}

/*
 * Polls the server world at most once a second, looking for one named player character whose user
 * has a fixed platform id, and clears lock bits from its buffable flag state that no buff still
 * accounts for. readyAt paces the polls and connectedAt times how long that user has stayed
 * connected. Once the user has been connected five seconds and no masked bits remain, the armed
 * entry is switched off and saved, and Update returns true.
 */
using System.Diagnostics;
using BepInEx.Configuration;
using BepInEx.Logging;
using ProjectM;
using ProjectM.Network;
using Unity.Collections;
using Unity.Entities;

namespace WolfDashMechanic;

internal sealed class ValdazoRecovery
{
    private const ulong Owner = 76561199498517174UL;
    private const long StaleLocks = 17213423632L;

    private ManualLogSource log;
    private ConfigEntry<bool> armed;
    private long readyAt;
    private long connectedAt;

    public ValdazoRecovery(ManualLogSource log, ConfigEntry<bool> armed)
    { this.log = log; this.armed = armed; }

    internal bool Update(World world)
    {
        User user = default;
        Health health = default;
        if (world == null || !world.IsCreated || world.Name != "Server") return false;
        var now = Stopwatch.GetTimestamp();
        // The first poll waits for the bootstrap system to report a successful, complete load;
        // after that readyAt only gates time.
        if (readyAt == 0)
        {
            var boot = world.GetExistingSystemManaged<ServerBootstrapSystem>();
            if (boot == null || !boot._LoadingSuccessful || boot._SetupWorldState != SetupWorldState.Complete) return false;
            readyAt = now;
        }
        if (now < readyAt) return false;
        // The next poll is set one second ahead before any work, so a thrown exception still
        // spaces out retries.
        readyAt = now + Stopwatch.Frequency;
        try
        {
            var em = world.EntityManager;
            using var query = em.CreateEntityQuery(new EntityQueryDesc
            {
                Options = EntityQueryOptions.IncludeDisabledEntities,
                All = new[] { ComponentType.ReadOnly<PlayerCharacter>(), ComponentType.ReadOnly<BuffableFlagState>() }
            });
            using var characters = query.ToEntityArray(Allocator.Temp);
            foreach (var character in characters)
            {
                var pc = em.GetComponentData<PlayerCharacter>(character);
                if (pc.Name.ToString() != "Valdazo") continue;
                if (!em.TryGetComponentData(pc.UserEntity, ref user) || user.PlatformId != Owner) continue;
                // A dead or zero-health match ends this poll without touching flags.
                if (!em.TryGetComponentData(character, ref health) || health.IsDead || health.Value <= 0) return false;
                var state = em.GetComponentData<BuffableFlagState>(character);
                var before = state.Value._Value & StaleLocks;
                var owned = AngelWave.ReadBuffLocks(em, character, StaleLocks);
                // Only bits that are set now, inside the mask, and not returned by ReadBuffLocks
                // are cleared; before 0b110 with owned 0b010 removes 0b100.
                var removed = before & ~owned;
                if (removed != 0)
                {
                    state.Value._Value &= ~removed;
                    em.SetComponentData(character, state);
                    log.LogInfo($"VALDAZO_RECUPERADA flags_removidas={(BuffModificationTypes)removed} flags_preservadas={(BuffModificationTypes)state.Value._Value}");
                }
                // Disconnecting resets the five-second timer, which restarts on the next connected
                // poll.
                if (!user.IsConnected) { connectedAt = 0; return false; }
                if (connectedAt == 0) connectedAt = now;
                if (now - connectedAt < 5 * Stopwatch.Frequency || (state.Value._Value & StaleLocks) != 0) return false;
                log.LogInfo("VALDAZO_RECUPERACAO_FINALIZADA movimento_e_habilidades_liberados=True");
                armed.Value = false; armed.ConfigFile.Save();
                return true;
            }
        }
        catch (System.Exception ex) { log.LogWarning($"VALDAZO_RECUPERACAO_ERRO {ex.Message}"); }
        return false;
    }
}

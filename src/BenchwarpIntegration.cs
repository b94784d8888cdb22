/*
 * Hooks the warp mod's static events by reflection so that PositionTracker labels the next room
 * arrival as a bench or door warp. TryCreate looks the mod up in the BepInEx chainloader and
 * constructs the integration. Any exception from the reflection work in the constructor is caught
 * there and reported as a warning, which leaves tracking on its movement heuristics. The handlers
 * only call NotifyPendingWarp, and Dispose detaches every handler that was added.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;

namespace DaldaZo;

/// <summary>
/// Integrates position tracking with the Benchwarp mod.
/// Subscribes by reflection to Benchwarp.Events.ModEvents (OnBenchwarp and OnDoorwarp) and signals
/// pending warps, logged as bench_warp / door_warp on the next room arrival.
/// </summary>
internal sealed class BenchwarpIntegration : IDisposable
{
    /// <summary>
    /// BepInEx GUID used as the key into Chainloader.PluginInfos.
    /// </summary>
    public const string PluginId = "io.github.homothetyhk.benchwarp";

    private readonly PositionTracker _tracker;
    private readonly ManualLogSource _log;
    /// <summary>
    /// Each attached handler paired with its event, so Dispose removes exactly the delegates that
    /// were added.
    /// </summary>
    private readonly List<(EventInfo Event, Delegate Handler)> _subscriptions = new();

    /// <summary>
    /// Private, since TryCreate catches what this throws; the event type is found through the
    /// loaded plugin instance's assembly, so no compile-time reference to the mod is needed.
    /// </summary>
    private BenchwarpIntegration(PositionTracker tracker, PluginInfo pluginInfo, ManualLogSource log)
    {
        _tracker = tracker;
        _log = log;

        var modEvents = pluginInfo.Instance!.GetType().Assembly.GetType("Benchwarp.Events.ModEvents")
            ?? throw new InvalidOperationException("Benchwarp.Events.ModEvents type not found.");

        try
        {
            Subscribe(modEvents, "OnBenchwarp", CreateBenchwarpHandler());
            Subscribe(modEvents, "OnDoorwarp", CreateDoorwarpHandler(modEvents.GetEvent("OnDoorwarp")));
        }
        catch
        {
            // No instance reaches TryCreate's caller, so what was attached is detached here.
            Dispose();
            throw;
        }
    }

    public static bool TryCreate(PositionTracker tracker, ManualLogSource log, out BenchwarpIntegration? integration)
    {
        integration = null;
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(PluginId, out var pluginInfo))
        {
            log.LogInfo("Benchwarp not installed; position tracking uses movement heuristics for warp.");
            return false;
        }

        try
        {
            integration = new BenchwarpIntegration(tracker, pluginInfo, log);
            log.LogInfo("Benchwarp detected; bench_warp and door_warp events enabled.");
            return true;
        }
        catch (Exception ex)
        {
            log.LogWarning("Benchwarp is installed but DaldaZo could not hook ModEvents: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// AddEventHandler accepts this only if OnBenchwarp's handler type is Action.
    /// </summary>
    private Action CreateBenchwarpHandler() =>
        () => _tracker.NotifyPendingWarp(PositionTracker.WarpSource.Bench);

    /// <summary>
    /// The door event's delegate type is unknown at compile time, so its two parameter types are
    /// read from Invoke and used to close HandleDoorwarp. A delegate of the exact event type is
    /// then bound to this instance; a missing event throws on dereference, and TryCreate catches
    /// it.
    /// </summary>
    private Delegate CreateDoorwarpHandler(EventInfo? doorEvent)
    {
        var handlerType = doorEvent!.EventHandlerType!;
        var invoke = handlerType.GetMethod("Invoke")
            ?? throw new InvalidOperationException("OnDoorwarp invoke method not found.");
        var parameters = invoke.GetParameters();
        if (parameters.Length != 2)
            throw new InvalidOperationException("OnDoorwarp has unexpected signature.");

        var handlerMethod = typeof(BenchwarpIntegration)
            .GetMethod(nameof(HandleDoorwarp), BindingFlags.NonPublic | BindingFlags.Instance)!
            .MakeGenericMethod(parameters[0].ParameterType, parameters[1].ParameterType);
        return Delegate.CreateDelegate(handlerType, this, handlerMethod);
    }

    /// <summary>
    /// Room and door arguments are ignored; only the fact of a door warp is recorded.
    /// </summary>
    private void HandleDoorwarp<TRoom, TDoor>(TRoom room, TDoor gate)
    {
        _tracker.NotifyPendingWarp(PositionTracker.WarpSource.Door);
    }

    /// <summary>
    /// Looks up a public static event and attaches with a null target, as static events require.
    /// </summary>
    private void Subscribe(Type modEvents, string eventName, Delegate handler)
    {
        var eventInfo = modEvents.GetEvent(eventName, BindingFlags.Public | BindingFlags.Static)
            ?? throw new InvalidOperationException($"Benchwarp event {eventName} not found.");
        eventInfo.AddEventHandler(null, handler);
        _subscriptions.Add((eventInfo, handler));
    }

    /// <summary>
    /// A second call finds the list empty and does nothing.
    /// </summary>
    public void Dispose()
    {
        foreach (var (eventInfo, handler) in _subscriptions)
            eventInfo.RemoveEventHandler(null, handler);
        _subscriptions.Clear();
    }
}

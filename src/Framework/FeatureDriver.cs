/*
 * Routes game-state changes to the single attached Feature and adds a one-time data-initialized
 * hook on the first entry into InLevel. Each hook runs in its own try, so a throw is logged and
 * the state-change hook still runs.
 */
using System;

namespace Solrelix.ItemMarker.Framework;

internal static class FeatureDriver
{
    private static Feature _feature;
    private static bool _gameDataInitialized;

    internal static void Attach(Feature feature)
    {
        _feature = feature;
        GameEventAPI.OnGameStateChanged += OnGameStateChanged;
    }

    private static void OnGameStateChanged(eGameStateName previous, eGameStateName next)
    {
        if (_feature is null) return;

        if (next == eGameStateName.InLevel && !_gameDataInitialized)
        {
            // Set before the call, so a hook that throws is not retried on a later InLevel entry.
            _gameDataInitialized = true;
            try
            {
                _feature.OnGameDataInitialized();
            }
            catch (Exception exception)
            {
                Logs.LogException(exception);
            }
        }

        try
        {
            _feature.OnGameStateChanged((int)next);
        }
        catch (Exception exception)
        {
            Logs.LogException(exception);
        }
    }
}

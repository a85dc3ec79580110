/*
 * Records statistics for each map layer of a run by listening to static events from the game state
 * machine, the run manager and the boss fight manager. A run start clears all records. Entering a
 * map point takes the layer index from player stats. Score, goal and boss events fill in that
 * layer's record as they arrive. Exiting writes the pending score and goal, hearts, run time and
 * an inventory snapshot, then clears the current point. Every handler reaches a record through
 * GetOrCreateCurrentLayerStats, which keys records by layer index, so coming back to a layer
 * updates the same entry rather than adding one.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class RunStatisticsManager : MonoBehaviour
{
    /// <summary>
    /// Copies four values from an inventory item at the moment a map point is exited.
    /// </summary>
    [Serializable]
    public class ItemSnapshot
    {
        public string itemName;

        public int level;

        public bool isHolofoil;

        public bool isGhost;
    }

    [Serializable]
    public class MapLayerStatistics
    {
        public int mapLayerIndex;

        public MapPoint mapPoint;

        public Boss boss;

        /// <summary>
        /// Stays null when no final round score was reported for the layer.
        /// </summary>
        public double? finalRoundScore;

        public double? roundGoal;

        public int heartsRemaining;

        /// <summary>
        /// The player's total run time at exit, narrowed from playerStats.totalRunTime to float.
        /// </summary>
        public float runTimeAtExit;

        /// <summary>
        /// Rebuilt from the inventory on each exit from this layer.
        /// </summary>
        public List<ItemSnapshot> items = new List<ItemSnapshot>();
    }

    [SerializeField]
    private List<MapLayerStatistics> _mapLayers = new List<MapLayerStatistics>();

    /// <summary>
    /// Null from an exit until the next entry; OnRoundGoalUpdated and OnMapPointExited check it
    /// before writing.
    /// </summary>
    private MapPoint _currentMapPoint;

    private int _currentLayerIndex;

    /// <summary>
    /// Each flag tells a real value of 0 apart from no value. The pending value and its flag are
    /// reset on run start, on entry and on exit.
    /// </summary>
    private bool _hasFinalRoundScoreForCurrentLayer;

    private double _finalRoundScoreForCurrentLayer;

    private bool _hasRoundGoalForCurrentLayer;

    private double _roundGoalForCurrentLayer;

    /// <summary>
    /// Cache of the last record used, checked by layer index before the list is searched.
    /// </summary>
    private MapLayerStatistics _currentMapLayerStatistics;

    public IReadOnlyList<MapLayerStatistics> MapLayers => _mapLayers;

    private void OnEnable()
    {
        // Subscribing here and unsubscribing in OnDisable stops a disabled manager from receiving
        // events. Removing with a newly built delegate works because delegates compare equal by
        // target and method.
        GameStateMachine.FinalRoundScoreDeterminedEvent += new GameStateMachine.DoubleDelegate(OnFinalRoundScoreDetermined);
        GameStateMachine.RoundGoalUpdatedEvent += new GameStateMachine.DoubleDelegate(OnRoundGoalUpdated);
        RunManager.RunStartEvent += new RunManager.RunStartDelegate(OnRunStarted);
        RunManager.MapPointEnteredEvent += new Action<MapPoint>(OnMapPointEntered);
        RunManager.MapPointExitedEvent += new Action<MapPoint>(OnMapPointExited);
        BossFightManager.BossStartedEvent += OnBossStarted;
    }

    private void OnDisable()
    {
        GameStateMachine.FinalRoundScoreDeterminedEvent -= new GameStateMachine.DoubleDelegate(OnFinalRoundScoreDetermined);
        GameStateMachine.RoundGoalUpdatedEvent -= new GameStateMachine.DoubleDelegate(OnRoundGoalUpdated);
        RunManager.RunStartEvent -= new RunManager.RunStartDelegate(OnRunStarted);
        RunManager.MapPointEnteredEvent -= new Action<MapPoint>(OnMapPointEntered);
        RunManager.MapPointExitedEvent -= new Action<MapPoint>(OnMapPointExited);
        BossFightManager.BossStartedEvent -= OnBossStarted;
    }

    /// <summary>
    /// Tries the cache first, then searches the list linearly, then appends a new record. For
    /// example, with records for layers 0 and 1, entering layer 1 again returns the existing entry,
    /// and entering layer 2 appends a third one.
    /// </summary>
    private MapLayerStatistics GetOrCreateCurrentLayerStats()
    {
        if (_currentMapLayerStatistics != null && _currentMapLayerStatistics.mapLayerIndex == _currentLayerIndex)
        {
            return _currentMapLayerStatistics;
        }
        for (int i = 0; i < _mapLayers.Count; i++)
        {
            if (_mapLayers[i].mapLayerIndex == _currentLayerIndex)
            {
                _currentMapLayerStatistics = _mapLayers[i];
                return _currentMapLayerStatistics;
            }
        }
        MapLayerStatistics mapLayerStatistics = new MapLayerStatistics
        {
            mapLayerIndex = _currentLayerIndex
        };
        _mapLayers.Add(mapLayerStatistics);
        _currentMapLayerStatistics = mapLayerStatistics;
        return mapLayerStatistics;
    }

    private void OnBossStarted(Boss b)
    {
        if (b == null)
        {
            return;
        }
        MapLayerStatistics layerStats = GetOrCreateCurrentLayerStats();
        layerStats.boss = b;
        _currentMapLayerStatistics = layerStats;
    }

    private void OnFinalRoundScoreDetermined(double score)
    {
        _finalRoundScoreForCurrentLayer = score;
        _hasFinalRoundScoreForCurrentLayer = true;
        MapLayerStatistics layerStats = GetOrCreateCurrentLayerStats();
        layerStats.finalRoundScore = score;
        // Fallback for when no BossStarted event set a boss: the boss is taken from the fight
        // manager at the moment the score is reported.
        if (layerStats.boss == null && Singleton.Instance != null && Singleton.Instance.bossFightManager != null)
        {
            layerStats.boss = Singleton.Instance.bossFightManager.boss;
        }
    }

    private void OnRoundGoalUpdated(double goal)
    {
        _roundGoalForCurrentLayer = goal;
        _hasRoundGoalForCurrentLayer = true;
        // Between map points the goal is only held as pending, and the next OnMapPointEntered
        // clears it.
        if (_currentMapPoint != null)
        {
            GetOrCreateCurrentLayerStats().roundGoal = goal;
        }
    }

    public void OnRunStarted(RunManager.RunStartParams rsp)
    {
        // No record survives from one run into the next.
        _mapLayers.Clear();
        _currentMapPoint = null;
        _currentLayerIndex = 0;
        _hasFinalRoundScoreForCurrentLayer = false;
        _finalRoundScoreForCurrentLayer = 0.0;
        _hasRoundGoalForCurrentLayer = false;
        _roundGoalForCurrentLayer = 0.0;
        _currentMapLayerStatistics = null;
    }

    public void OnMapPointEntered(MapPoint mapPoint)
    {
        _currentMapPoint = mapPoint;
        // A null map point still clears the current point and the pending values, but leaves the
        // layer index unchanged.
        if (mapPoint != null)
        {
            // The layer index is whatever playerStats.currentMapLayer holds when the entry event
            // fires.
            _currentLayerIndex = Singleton.Instance.playerStats.currentMapLayer;
            GetOrCreateCurrentLayerStats().mapPoint = mapPoint;
        }
        // Stops a score or goal from the previous point from being written into this layer.
        _hasFinalRoundScoreForCurrentLayer = false;
        _finalRoundScoreForCurrentLayer = 0.0;
        _hasRoundGoalForCurrentLayer = false;
        _roundGoalForCurrentLayer = 0.0;
    }

    public void OnMapPointExited(MapPoint mapPoint)
    {
        // Ignores an exit with no matching entry, such as a second exit in a row.
        if (_currentMapPoint == null)
        {
            return;
        }
        PlayerStats playerStats = Singleton.Instance.playerStats;
        ItemManager itemManager = Singleton.Instance.itemManager;
        MapLayerStatistics layerStats = GetOrCreateCurrentLayerStats();
        layerStats.mapLayerIndex = _currentLayerIndex;
        layerStats.mapPoint = _currentMapPoint;
        // A pending score overrides the stored one; otherwise any value already written by
        // OnFinalRoundScoreDetermined is kept.
        if (_hasFinalRoundScoreForCurrentLayer)
        {
            layerStats.finalRoundScore = _finalRoundScoreForCurrentLayer;
        }
        else if (!layerStats.finalRoundScore.HasValue)
        {
            layerStats.finalRoundScore = null;
        }
        if (_hasRoundGoalForCurrentLayer)
        {
            layerStats.roundGoal = _roundGoalForCurrentLayer;
        }
        else if (!layerStats.roundGoal.HasValue)
        {
            layerStats.roundGoal = null;
        }
        // Without player stats, hearts and run time keep their earlier values.
        if (playerStats != null)
        {
            layerStats.heartsRemaining = playerStats.lives;
            layerStats.runTimeAtExit = (float)playerStats.totalRunTime;
        }
        // Clearing before refilling makes a repeated exit from the same layer replace the
        // snapshot; null items are skipped.
        layerStats.items.Clear();
        if (itemManager != null)
        {
            List<Item> itemsInInventory = itemManager.GetItemsInInventory();
            if (itemsInInventory != null)
            {
                foreach (Item item in itemsInInventory)
                {
                    if (!(item == null))
                    {
                        ItemSnapshot snapshot = new ItemSnapshot
                        {
                            itemName = item.itemName,
                            level = item.level,
                            isHolofoil = item.isHolofoil,
                            isGhost = item.isGhost
                        };
                        layerStats.items.Add(snapshot);
                    }
                }
            }
        }
        // Clears the current point so later goal updates or exits cannot write into this record
        // until the next entry.
        _currentMapPoint = null;
        _hasFinalRoundScoreForCurrentLayer = false;
        _finalRoundScoreForCurrentLayer = 0.0;
        _hasRoundGoalForCurrentLayer = false;
        _roundGoalForCurrentLayer = 0.0;
    }

    public int GetCurrentLayerIndex()
    {
        return _currentLayerIndex;
    }
}

/*
 * Picks one configured marble race runner at random and hands the race over to it. Races without
 * runners are dropped, then those whose biome list is null, empty or contains the current biome
 * are kept; if none match, every race with runners is used. Runners flagged solo take precedence
 * over the rest. Only the chosen runner's object is left active, and its routine runs inside this
 * component's RunRace coroutine.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class MarbleRaceSelector : MonoBehaviour
{
    [System.Serializable]
    public class RaceInfo
    {
        [Tooltip("Which biomes this race can appear in.")]
        public List<Biome> biomes = new List<Biome>();

        // One or more runner instances to pick from (scene-level instances you place yourself).
        [Tooltip("One or more concrete runner instances to pick from (place them in-scene).")]
        public List<MarbleRaceRunnerInfo> marbleRaceRunners = new List<MarbleRaceRunnerInfo>();

        [System.Serializable]
        public class MarbleRaceRunnerInfo
        {
            public MarbleRaceRunner marbleRaceRunner;
            /// <summary>
            /// When any runner is marked solo, RunRace picks only among the solo runners and logs
            /// an error.
            /// </summary>
            public bool solo = false;
        }
    }


    [Header("Catalog")]
    [Tooltip("All races this selector can choose from.")]
    public List<RaceInfo> races = new List<RaceInfo>();

    /// <summary>
    /// Set by ActivateRunner and cleared whenever all runners are deactivated.
    /// </summary>
    private MarbleRaceRunner _activeRunner;

    private void OnEnable()
    {
        RunManager.RunEndedEvent += OnRunEnded;
        // Starts with every runner object inactive, so none of them listens for race events until
        // one is chosen.
        DeactivateAllRunners();
    }

    private void OnDisable()
    {
        RunManager.RunEndedEvent -= OnRunEnded;
    }

    private void OnRunEnded()
    {
        // Also ends a race in progress, since the runner's routine is yielded from RunRace on this
        // component.
        StopAllCoroutines();
    }

    private void DeactivateAllRunners()
    {
        _activeRunner = null;

        if (races == null) return;

        foreach (var race in races)
        {
            if (race?.marbleRaceRunners == null) continue;

            foreach (var runnerInfo in race.marbleRaceRunners)
            {
                if (runnerInfo == null || runnerInfo.marbleRaceRunner == null) continue;

                var go = runnerInfo.marbleRaceRunner.gameObject;
                // Only active objects are switched off; null entries at either level are skipped.
                if (go != null && go.activeSelf)
                    go.SetActive(false);
            }
        }
    }

    private void ActivateRunner(MarbleRaceRunner runner)
    {
        if (runner == null) return;

        // Everything is switched off first so that exactly one runner is active afterwards.
        DeactivateAllRunners();

        runner.gameObject.SetActive(true);
        _activeRunner = runner;
    }

    /// <summary>
    /// Random race selection only (ignores queues).
    /// </summary>
    public IEnumerator RunRace(DialogueContext dc)
    {
        RunManager rm = Singleton.Instance?.runManager;
        // With no run manager the biome is null; races whose biome list is null or empty still
        // pass the filter below.
        Biome currentBiome = rm != null ? rm.currentBiome : null;

        var biomeCompatibleRaces = races
            .Where(r => r != null && r.marbleRaceRunners != null && r.marbleRaceRunners.Count > 0)
            .Where(r => r.biomes == null || r.biomes.Count == 0 || r.biomes.Contains(currentBiome))
            .ToList();

        if (biomeCompatibleRaces == null || biomeCompatibleRaces.Count == 0)
        {
            biomeCompatibleRaces = races
              .Where(r => r != null && r.marbleRaceRunners != null && r.marbleRaceRunners.Count > 0)
              .ToList();

            if (biomeCompatibleRaces == null || biomeCompatibleRaces.Count == 0)
            {
                Debug.LogWarning("[MarbleRaceSelector] No races configured.");
                yield break;
            }
        }

        // Flatten runner instances from all compatible races (exclude nulls),
        var allRunners =
            biomeCompatibleRaces
                .SelectMany(r => r.marbleRaceRunners)
                .Where(info => info != null && info.marbleRaceRunner != null)
                .ToList();

        List<RaceInfo.MarbleRaceRunnerInfo> soloRunners = allRunners.Where(i => i.solo).ToList();

        var usableRunners = soloRunners.Count > 0 ? soloRunners : allRunners;

        if (soloRunners.Count > 0)
            Debug.LogError("MARBLE RACE SOLO'D!! UNSOLO BEFORE BUILDING!");

        // Stops here when every runner entry is null; otherwise one runner is drawn uniformly,
        // with int Range excluding the maximum, so 3 runners give index 0, 1 or 2.
        if (usableRunners.Count == 0)
        {
            Debug.LogWarning("[MarbleRaceSelector] No valid runner instances found in compatible races.");
            yield break;
        }

        // Choose a random concrete runner instance.
        var chosen = usableRunners[UnityEngine.Random.Range(0, usableRunners.Count)];
        //might return the same race runner as previous


        MarbleRaceRunner runner = chosen.marbleRaceRunner;

        // Make sure only this runner is active
        ActivateRunner(runner);

        int maxMarbles = Singleton.Instance.twitchModeManager.maxNumberMarbles;
        // The chatter count is capped at maxNumberMarbles here; the spawner then pads the list
        // with filler chatters up to minNumberMarbles.
        var chatters = Singleton.Instance.chatterManager.GetMostRecent(maxMarbles);

        // Delegate the actual race to the chosen runner
        yield return runner.RunRaceRoutine(chatters, dc);

    }
}

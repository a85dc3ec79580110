/*
 * Abstract ScriptableObject base for query presets. Subclasses produce the SPARQL text and the
 * inspector defaults, while the shared serialized sitelinks threshold and Wikipedia filter drive
 * protected helpers that return query fragments, which are empty when their setting disables them.
 */
using UnityEngine;

public abstract class WikidataPreset : ScriptableObject {
  [Header("Common Preset Controls")]
  [Tooltip("Minimum number of Wikipedia/Wikidata sitelinks an item must have to be included. 0 disables the gate.")]
  [Min(0)]
  [SerializeField] protected int minSitelinks = 0;

  [Tooltip("If true, filters results to only items with an English Wikipedia page. Great for popular content and finding common names.")]
  [SerializeField] protected bool useWikipediaFilter = true;
  
  // Subclasses must implement or use the args from the UI
  public abstract string GetSparql(int limit);

  // ---------- Sensible defaults for the SO Editor ----------
  public abstract string GetDefaultTags();       // e.g., "year,director,genre"
  public abstract string GetDefaultDomain();     // e.g., "movies"
  public abstract string GetDefaultDisplayName();// e.g., "Movies"

  // Common accessors for the Fetcher to read
  public bool UseWikipediaFilter => useWikipediaFilter;
  /// <summary>
  /// This clamps again because [Min] only constrains inspector input, so a negative stored value
  /// still reads as 0.
  /// </summary>
  public int MinSitelinks => Mathf.Max(0, minSitelinks);

  // ---------- Helpers ----------

  protected string LabelService(string innerTriples) => $@"
  SERVICE wikibase:label {{
    bd:serviceParam wikibase:language ""[AUTO_LANGUAGE],en"" .
{innerTriples}
  }}";

  /// <summary>
  /// With minSitelinks 25 this yields a triple binding ?s plus FILTER(?s &gt;= 25); with 0 it
  /// yields an empty string.
  /// </summary>
  protected string SitelinksGate(string varName = "item") => MinSitelinks > 0
      ? $@"
  ?{varName} wikibase:sitelinks ?s .
  FILTER(?s >= {MinSitelinks})"
  : string.Empty;
  
  /// <summary>
  /// Binds the English Wikipedia article title to both the common-name and label variables, so with
  /// the default arguments the item's label becomes the article title. Items lacking such an
  /// article drop out of the results.
  /// </summary>
  protected string WikipediaGate(string itemVar = "item", string commonNameVar = "commonName", string labelVar = "itemLabel")
  {
    if (!useWikipediaFilter) return string.Empty;

    return $@"
  # Filter to items with an English Wikipedia page (common name is the article title)
  ?enWikiLink schema:about ?{itemVar} ;
              schema:isPartOf <https://en.wikipedia.org/> ;
              schema:name ?{commonNameVar} .

  # Use the Wikipedia article title as the item label
  BIND(?{commonNameVar} AS ?{labelVar})";
  }
}

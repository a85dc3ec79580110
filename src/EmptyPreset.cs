/*
 * Lets a designer paste a whole SPARQL query into the inspector, then expands its placeholder
 * tokens at request time using the base-class gates and the requested row limit. A blank display
 * name or domain falls back to a fixed default.
 */
using UnityEngine;

[CreateAssetMenuAttribute(menuName = "Wikidata Presets/Empty (Custom)", fileName = "EmptyPreset")]
public class EmptyPreset : WikidataPreset {
  [Header("Display / Domain")]
  [SerializeField] private string displayName = "Custom Category";
  [SerializeField] private string domain = "custom-category";
  [SerializeField] private string tagsCsv = "";

  [Header("SPARQL")]
  [TextArea(10, 30)]
  [Tooltip("Full SPARQL SELECT query. You can include {LIMIT} (or {limit}) and {SITELINKS_GATE}.")]
  [SerializeField] private string fullSparql =
@"SELECT ?item ?itemLabel ?itemAltLabel WHERE {
  # Your triples here...

  # Optional popularity gate (expanded from preset Min Sitelinks if > 0)
  {SITELINKS_GATE}

  SERVICE wikibase:label {
    bd:serviceParam wikibase:language ""[AUTO_LANGUAGE],en"" .
    ?item rdfs:label ?itemLabel .
    ?item skos:altLabel ?itemAltLabel .
  }
}
LIMIT {LIMIT}";

  public override string GetDefaultTags() => tagsCsv ?? string.Empty;

  public override string GetDefaultDomain()
  {
    if(!string.IsNullOrWhiteSpace(domain))
      return domain;
    return "custom-category";
  }

  public override string GetDefaultDisplayName()


  {
    if(!string.IsNullOrWhiteSpace(displayName))
      return displayName;
    return "Custom Category";
  }

  /// <summary>
  /// Substitution is plain text replacement, so tokens must match exactly. With limit 50, "LIMIT
  /// {LIMIT}" becomes "LIMIT 50", and a token that is absent leaves the query unchanged.
  /// </summary>
  public override string GetSparql(int limit)
  {
    // Expand tokens, if present.
    string q = fullSparql ?? "";

    // Replace any NBSPs with regular spaces just in case
    q = q.Replace("\u00A0", " ");

    // Replace {LIMIT}
    q = q.Replace("{LIMIT}", limit.ToString())
         .Replace("{limit}", limit.ToString());

    // Replace {SITELINKS_GATE}
    string gate = SitelinksGate("item");
    q = q.Replace("{SITELINKS_GATE}", gate);
    
    // This is empty when the Wikipedia filter is off, and it only reaches the query if the text
    // contains {WIKIPEDIA_GATE}.
    string wikipediaGate = WikipediaGate("item", "commonName", "itemLabel");
    q = q.Replace("{WIKIPEDIA_GATE}", wikipediaGate);
    
    // Ensure there is a LIMIT in the query if user didn't inline one.
    if(!q.Contains("LIMIT") && !q.Contains("limit"))
      q += $"\nLIMIT {limit}";

    // Either spelling anywhere in the text counts as an existing limit; when neither appears, a
    // LIMIT with the passed value is appended on its own line.
    return q;
  }
}

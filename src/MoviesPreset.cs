/*
 * Builds a SPARQL query for films ordered by sitelink count, one row per film and grouped-field
 * combination. Cast members whose own sitelink count reaches a separate threshold have their
 * labels joined into a single pipe-separated actors value.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Wikidata Presets/Movies", fileName = "MoviesPreset")]
public class MoviesPreset : WikidataPreset {
  [Header("Movies")]
  [Tooltip("Minimum sitelinks required for ACTORS (separate from the item min).")]
  [Min(0)]
  public int minActorSitelinks = 30;

  public override string GetDefaultTags() => "year,genreLabel,countryLabel";
  public override string GetDefaultDomain() => "movies";
  public override string GetDefaultDisplayName() => "Movies";

  public override string GetSparql(int limit)
  {
    // The actor filter sits inside an OPTIONAL block, so films with no qualifying actor still
    // appear with an empty actors value. A negative minActorSitelinks is clamped to 0, and GROUP
    // BY lists every non-aggregated variable so that GROUP_CONCAT can merge the actor rows.
    return $@"
SELECT ?item ?itemLabel ?itemAltLabel ?year ?genreLabel ?countryLabel (GROUP_CONCAT(DISTINCT ?actorLabel; separator=""|"") AS ?actors) WHERE {{
  ?item wdt:P31 wd:Q11424.                         # film
  OPTIONAL {{ ?item wdt:P577 ?pubDate. BIND(YEAR(?pubDate) AS ?year) }}
  OPTIONAL {{ ?item wdt:P495 ?country. }}
  OPTIONAL {{ ?item wdt:P136 ?genre. }}
  OPTIONAL {{ ?item wikibase:sitelinks ?sitelinks. }}
{SitelinksGate("item")}

  OPTIONAL {{
    ?item wdt:P161 ?actor .
    OPTIONAL {{ ?actor wikibase:sitelinks ?actorSitelinks . }}
    FILTER(BOUND(?actorSitelinks) && ?actorSitelinks >= {Mathf.Max(0, minActorSitelinks)})   # ""famous"" threshold
{LabelService(@"      ?actor rdfs:label ?actorLabel .")}
  }}
{LabelService(
      @"
    ?item    rdfs:label ?itemLabel.
    ?item    skos:altLabel ?itemAltLabel.
    ?genre   rdfs:label ?genreLabel.
    ?country rdfs:label ?countryLabel.
")}
}}
GROUP BY ?item ?itemLabel ?itemAltLabel ?year ?genreLabel ?countryLabel ?sitelinks
ORDER BY DESC(?sitelinks)
LIMIT {limit}";
  }
}

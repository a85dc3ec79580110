/*
 * Builds a fixed SPARQL query for chemical elements with their symbol and atomic number, plus
 * optional periodic table group and period, sorted by atomic number. The default tags match the
 * result variables the query selects, and the inherited gate and label helpers are spliced into
 * the text.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Wikidata Presets/Chemical Elements", fileName = "ChemicalElementsPreset")]
public class ChemicalElementsPreset : WikidataPreset {
  public override string GetDefaultTags() =>
    "symbol,atomicNumber,groupLabel,groupNumber,periodLabel,periodNumber";

  public override string GetDefaultDomain() => "chemical-elements";
  public override string GetDefaultDisplayName() => "Chemical Elements";

  public override string GetSparql(int limit)
  {
    // Doubled braces become literal SPARQL braces in this interpolated string. The group and
    // period blocks are OPTIONAL, so an element without them still appears with those columns
    // unbound.
    return $@"
SELECT ?item ?itemLabel ?itemAltLabel ?symbol ?atomicNumber ?groupLabel ?groupNumber ?periodLabel ?periodNumber WHERE {{
  ?item wdt:P31 wd:Q11344 ;          # chemical element
        wdt:P246 ?symbol ;           # element symbol
        wdt:P1086 ?atomicNumber .    # atomic number
{SitelinksGate("item")}

  OPTIONAL {{
    ?item wdt:P279 ?group .
    ?group wdt:P31 wd:Q83306 .       # group (periodic table)
    OPTIONAL {{ ?group p:P31 [ pq:P1545 ?groupNumber ] . }}
  }}

  OPTIONAL {{
    ?item wdt:P279 ?period .
    ?period wdt:P31 wd:Q101843 .     # period (periodic table)
    OPTIONAL {{ ?period p:P31 [ pq:P1545 ?periodNumber ] . }}
  }}
{LabelService(@"
    ?item   rdfs:label ?itemLabel .
    ?item   skos:altLabel ?itemAltLabel .
    ?group  rdfs:label ?groupLabel .
    ?period rdfs:label ?periodLabel .
")}
}}
ORDER BY ASC(?atomicNumber)
LIMIT {limit}";
  }
}

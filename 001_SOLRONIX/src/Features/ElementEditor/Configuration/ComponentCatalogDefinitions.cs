/*
 * Builds, on every call, a fixed piping catalogue made of three arrays: component types with their
 * connector counts, search terms, symbol keys and attribute lists; pipe end types; and
 * descriptions of optional attributes. CreateComponentTypes writes each type out as literals and
 * passes them through DefineComponentType, which turns the arrays into lists and sets the one
 * optional minimum connector count. Each symbol key is built by DefineSKey, which can attach a
 * default end type. The default end types used there are the same short codes listed by
 * CreatePlaceholderEndTypes. The class keeps no state, so the three internal factories can be
 * called in any order and as often as needed.
 */
using System;
using System.Collections.Generic;
using SOLRONIX.Features.ElementEditor.Models.Catalog;

namespace SOLRONIX.Features.ElementEditor.Configuration
{
   /// <summary>
   /// The class has no fields, so every call rebuilds its arrays and objects from scratch. A caller
   /// that edits a returned ComponentType, SKey or list does not change what the next call returns.
   /// The catalogue changes only when these literals are edited. Attribute names such as WEIGHT,
   /// TRACING or SPINDLE-DIRECTION appear both in the component lists and in
   /// CreateSupplementaryAttributes, and symbol key end types appear both in DefineSKey calls and
   /// in CreatePlaceholderEndTypes. Renaming one of these in only one place leaves the two lists
   /// out of step.
   /// </summary>
   internal static class ComponentCatalogDefinitions
   {
      /// <summary>
      /// Returns every component type, one new ComponentType per DefineComponentType call, in
      /// alphabetical order of name from BEND to Y-PIECE-FITTING. The returned array keeps that
      /// order. Search terms are stored in lower case, with German and English side by side.
      /// Several terms occur in more than one entry: rohrbogen in BEND and ELBOW, reducer in all
      /// four reducer entries, trap in TRAP and TRAP-ANGLE, and instrument, sensor and related
      /// terms in all five instrument entries. The same term can therefore lead to several types.
      /// MISC-COMPONENT-ANGLE, -OFFSET and -RETURN carry empty search term arrays.
      /// </summary>
      internal static ComponentType[] CreateComponentTypes( )
      {
         // Mandatory attributes can repeat a name, one entry per point, so they stay as ordered
         // lists with duplicates. VALVE lists END-POINT twice, VALVE-3WAY three times and
         // VALVE-4WAY four times, which matches their connector counts of 2, 3 and 4. Some entries
         // do without an END-POINT pair: OLET, TEE-SET-ON and TEE-STUB need CENTRE-POINT and
         // BRANCH1-POINT, SUPPORT needs CO-ORDS, and INSTRUMENT-DIAL needs one END-POINT plus
         // CO-ORDS. Sixteen entries pass isImplemented false, including every entry that lists
         // CENTRE-POINT twice. PIPE and EQUIPMENT are the only entries with no symbol keys and no
         // SKEY attribute.
         return new[] {
               DefineComponentType(
                  name: "BEND",
                  isImplemented: true,
                  connectors: new[] { 2 },
                  searchStrings: new[] { "rohrbogen", "gebogenes rohr", "bend" },
                  possibleSKeys: new[] {
                     DefineSKey( "BE**", "Skey_Name_BE**" ),
                     DefineSKey( "MI**", "Skey_Name_MI**" ),
                     DefineSKey( "PBBW", "Skey_Name_PBBW", "BW" )
                  },
                  mandatoryAttributes: new[] {
                     "END-POINT",
                     "END-POINT",
                     "CENTRE-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "CUT-PIECE-ALLOWANCE",
                     "CUT-PIECE-LENGTH",
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "BEND (Return Bend)",
                  isImplemented: false,
                  connectors: new[] { 2 },
                  searchStrings: new[] { "rücklaufbogen", "180-grad-bogen", "u-bogen", "return bend" },
                  possibleSKeys: new[] {
                     DefineSKey( "BE**", "Skey_Name_BE**" )
                  },
                  mandatoryAttributes: new[] {
                     "END-POINT",
                     "END-POINT",
                     "CENTRE-POINT",
                     "CENTRE-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "CUT-PIECE-ALLOWANCE",
                     "CUT-PIECE-LENGTH",
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "BEND-TEED (Fabricated Type)",
                  isImplemented: false,
                  connectors: new[] { 3 },
                  searchStrings: new[] { "gefertigter abzweigbogen", "fabricated bend tee", "bend tee" },
                  possibleSKeys: new[] {
                     DefineSKey( "MTBW", "Skey_Name_MTBW", "BW" ),
                     DefineSKey( "MTPL", "Skey_Name_MTPL", "PL" ),
                     DefineSKey( "TB**", "Skey_Name_TB**" )
                  },
                  mandatoryAttributes: new[] {
                     "END-POINT",
                     "END-POINT",
                     "CENTRE-POINT",
                     "BRANCH1-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "BEND-TEED (Flanged Type)",
                  isImplemented: false,
                  connectors: new[] { 3 },
                  searchStrings: new[] { "flansch-abzweigbogen", "flanged bend tee", "bend tee" },
                  possibleSKeys: new[] {
                     DefineSKey( "BTFL", "Skey_Name_BTFL", "FL" ),
                     DefineSKey( "MTFL", "Skey_Name_MTFL", "FL" )
                  },
                  mandatoryAttributes: new[] {
                     "END-POINT",
                     "END-POINT",
                     "CENTRE-POINT",
                     "BRANCH1-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "CAP",
                  isImplemented: true,
                  connectors: new[] { 1, 2 },
                  searchStrings: new[] { "kappe", "endkappe", "verschlusskappe", "cap" },
                  possibleSKeys: new[] {
                     DefineSKey( "KA**", "Skey_Name_KA**" )
                  },
                  mandatoryAttributes: new[] {
                     "END-POINT",
                     "END-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "COUPLING",
                  isImplemented: true,
                  connectors: new[] { 2 },
                  searchStrings: new[] { "muffe", "kupplung", "rohrkupplung", "coupling", "adapter" },
                  possibleSKeys: new[] {
                     DefineSKey( "COCP", "Skey_Name_COCP", "CP" ),
                     DefineSKey( "COFA", "Skey_Name_COFA", "FA" ),
                     DefineSKey( "COGL", "Skey_Name_COGL", "GL" ),
                     DefineSKey( "COGY", "Skey_Name_COGY" ),
                     DefineSKey( "COPF", "Skey_Name_COPF", "PF" ),
                     DefineSKey( "COSC", "Skey_Name_COSC", "SC" ),
                     DefineSKey( "COSW", "Skey_Name_COSW", "SW" ),
                     DefineSKey( "COVR", "Skey_Name_COVR" ),
                     DefineSKey( "COVT", "Skey_Name_COVT" ),
                     DefineSKey( "CSCP", "Skey_Name_CSCP", "CP" ),
                     DefineSKey( "NBSC", "Skey_Name_NBSC", "SC" ),
                     DefineSKey( "NIFL", "Skey_Name_NIFL", "FL" ),
                     DefineSKey( "NRSC", "Skey_Name_NRSC", "SC" )
                  },
                  mandatoryAttributes: new[] {
                     "END-POINT",
                     "END-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "CROSS",
                  isImplemented: true,
                  connectors: new[] { 4 },
                  searchStrings: new[] { "kreuzstück", "kreuz", "cross" },
                  possibleSKeys: new[] {
                     DefineSKey( "CR**", "Skey_Name_CR**" ),
                     DefineSKey( "CY**", "Skey_Name_CY**" )
                  },
                  mandatoryAttributes: new[] {
                     "END-POINT",
                     "END-POINT",
                     "CENTRE-POINT",
                     "BRANCH1-POINT",
                     "BRANCH2-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "ELBOW",
                  isImplemented: true,
                  connectors: new[] { 2 },
                  searchStrings: new[] { "bogen", "rohrbogen", "winkel", "elbow" },
                  possibleSKeys: new[] {
                     DefineSKey( "EBSC", "Skey_Name_EBSC", "SC" ),
                     DefineSKey( "EL**", "Skey_Name_EL**" )
                  },
                  mandatoryAttributes: new[] {
                     "END-POINT",
                     "END-POINT",
                     "CENTRE-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "ELBOW-REDUCING",
                  isImplemented: true,
                  connectors: new[] { 2 },
                  searchStrings: new[] { "reduzierbogen", "reduzierender bogen", "reducing elbow" },
                  possibleSKeys: new[] {
                     DefineSKey( "ER**", "Skey_Name_ER**" )
                  },
                  mandatoryAttributes: new[] {
                     "END-POINT",
                     "END-POINT",
                     "CENTRE-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "ELBOW-TEED (with Integral Ends)",
                  isImplemented: false,
                  connectors: new[] { 3 },
                  searchStrings: new[] { "abzweigbogen", "elbow tee", "integral elbow tee" },
                  possibleSKeys: new[] {
                     DefineSKey( "ETCP", "Skey_Name_ETCP", "CP" ),
                     DefineSKey( "ETSC", "Skey_Name_ETSC", "SC" ),
                     DefineSKey( "ETSW", "Skey_Name_ETSW", "SW" ),
                     DefineSKey( "ETLN", "Skey_Name_ETLN", "LN" ),
                     DefineSKey( "ETLR", "Skey_Name_ETLR", "LR" ),
                     DefineSKey( "ETLC", "Skey_Name_ETLC", "LC" ),
                     DefineSKey( "ETMP", "Skey_Name_ETMP", "MP" ),
                     DefineSKey( "ETPL", "Skey_Name_ETPL", "PL" )
                  },
                  mandatoryAttributes: new[] {
                     "END-POINT",
                     "END-POINT",
                     "CENTRE-POINT",
                     "BRANCH1-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "EQUIPMENT",
                  isImplemented: true,
                  connectors: Array.Empty< int >(),
                  searchStrings: new[] {
                     "anlage",
                     "apparat",
                     "ausrüstung",
                     "gerät",
                     "equipment"
                  },
                  possibleSKeys: Array.Empty< SKey >(),
                  mandatoryAttributes: new[] {
                     "CONNECTION-REFERENCE"
                  },
                  supplementaryAttributes: Array.Empty< string >(),
                  minimumConnectorCount: 1
               ),
               DefineComponentType(
                  name: "FILTER",
                  isImplemented: true,
                  connectors: new[] { 2 },
                  searchStrings: new[] { "filter", "sieb", "strainer", "schmutzfänger" },
                  possibleSKeys: new[] {
                     DefineSKey( "FI**", "Skey_Name_FI**" )
                  },
                  mandatoryAttributes: new[] {
                     "END-POINT",
                     "END-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "FILTER-ANGLE",
                  isImplemented: true,
                  connectors: new[] { 2 },
                  searchStrings: new[] { "winkelfilter", "eckfilter", "angle filter", "angle strainer" },
                  possibleSKeys: new[] {
                     DefineSKey( "FA**", "Skey_Name_FA**" )
                  },
                  mandatoryAttributes: new[] {
                     "END-POINT",
                     "END-POINT",
                     "CENTRE-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "FILTER-OFFSET",
                  isImplemented: false,
                  connectors: new[] { 2 },
                  searchStrings: new[] { "versatzfilter", "offset filter", "offset strainer" },
                  possibleSKeys: new[] {
                     DefineSKey( "FO**", "Skey_Name_FO**" )
                  },
                  mandatoryAttributes: new[] {
                     "END-POINT",
                     "END-POINT",
                     "CENTRE-POINT",
                     "CENTRE-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "FILTER-RETURN",
                  isImplemented: false,
                  connectors: new[] { 2 },
                  searchStrings: new[] { "rücklauffilter", "return filter", "return strainer" },
                  possibleSKeys: new[] {
                     DefineSKey( "FR**", "Skey_Name_FR**" )
                  },
                  mandatoryAttributes: new[] {
                     "END-POINT",
                     "END-POINT",
                     "CENTRE-POINT",
                     "CENTRE-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "FLANGE",
                  isImplemented: true,
                  connectors: new[] { 2 },
                  searchStrings: new[] { "flansch", "flange", "vorschweißbund" },
                  possibleSKeys: new[] {
                     DefineSKey("FBSE", "Skey_Name_FBSE"),
                     DefineSKey("FLBS", "Skey_Name_FLBS"),
                     DefineSKey("FLFF", "Skey_Name_FLFF"),
                     DefineSKey("FLFL", "Skey_Name_FLFL", "FL"),
                     DefineSKey("FLFR", "Skey_Name_FLFR"),
                     DefineSKey("FLGF", "Skey_Name_FLGF"),
                     DefineSKey("FLGL", "Skey_Name_FLGL", "GL"),
                     DefineSKey("FLGM", "Skey_Name_FLGM"),
                     DefineSKey("FLLB", "Skey_Name_FLLB"),
                     DefineSKey("FLPF", "Skey_Name_FLPF", "PF"),
                     DefineSKey("FLSB", "Skey_Name_FLSB"),
                     DefineSKey("FLSC", "Skey_Name_FLSC", "SC"),
                     DefineSKey("FLSF", "Skey_Name_FLSF"),
                     DefineSKey("FLSM", "Skey_Name_FLSM"),
                     DefineSKey("FLSO", "Skey_Name_FLSO"),
                     DefineSKey("FLSW", "Skey_Name_FLSW", "SW"),
                     DefineSKey("FLWN", "Skey_Name_FLWN", "BW"),
                     DefineSKey("FOSO", "Skey_Name_FOSO"),
                     DefineSKey("FOWN", "Skey_Name_FOWN", "BW"),
                     DefineSKey("JFWN", "Skey_Name_JFWN", "BW"),
                     DefineSKey("JFSO", "Skey_Name_JFSO")
                  },
                  mandatoryAttributes: new[] {
                     "END-POINT",
                     "END-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "FLANGE-BLIND",
                  isImplemented: true,
                  connectors: new[] { 1 },
                  searchStrings: new[] { "blindflansch", "blind flange" },
                  possibleSKeys: new[] {
                     DefineSKey( "FLBL", "Skey_Name_FLBL" )
                  },
                  mandatoryAttributes: new[] {
                     "END-POINT",
                     "END-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "FLANGE-REDUCING-CONCENTRIC",
                  isImplemented: true,
                  connectors: new[] { 2 },
                  searchStrings: new[] { "konzentrischer reduzierflansch", "reduzierflansch konzentrisch", "concentric reducing flange" },
                  possibleSKeys: new[] {
                     DefineSKey( "FLRC", "Skey_Name_FLRC" ),
                     DefineSKey( "FC**", "Skey_Name_FC**" )
                  },
                  mandatoryAttributes: new[] {
                     "END-POINT",
                     "END-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "FLANGE-REDUCING-ECCENTRIC",
                  isImplemented: true,
                  connectors: new[] { 2 },
                  searchStrings: new[] { "exzentrischer reduzierflansch", "reduzierflansch exzentrisch", "eccentric reducing flange" },
                  possibleSKeys: new[] {
                     DefineSKey( "FLRE", "Skey_Name_FLRE" ),
                     DefineSKey( "FE**", "Skey_Name_FE**" )
                  },
                  mandatoryAttributes: new[] {
                     "END-POINT",
                     "END-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "INSTRUMENT",
                  isImplemented: true,
                  connectors: new[] { 1, 2 },
                  searchStrings: new[] {
                     "instrument",
                     "messgerät",
                     "messinstrument",
                     "sensor",
                     "temperature",
                     "temperature indicator",
                     "temperatur",
                     "temperaturanzeige",
                     "temperaturfühler",
                     "pressure",
                     "druck",
                     "indicator",
                     "thermometer"
                  },
                  possibleSKeys: new[] {
                     DefineSKey( "CV**", "Skey_Name_CV**" ),
                     DefineSKey( "HV**", "Skey_Name_HV**" ),
                     DefineSKey( "IG**", "Skey_Name_IG**" ),
                     DefineSKey( "II**", "Skey_Name_II**" ),
                     DefineSKey( "MV**", "Skey_Name_MV**" ),
                     DefineSKey( "RV**", "Skey_Name_RV**" ),
                     DefineSKey( "SV**", "Skey_Name_SV**" ),
                     DefineSKey( "XV**", "Skey_Name_XV**" ),
                     DefineSKey( "ZV**", "Skey_Name_ZV**" )
                  },
                  mandatoryAttributes: new[] {
                     "END-POINT",
                     "END-POINT",
                     "CENTRE-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "DIRECTION",
                     "NAME",
                     "Tag",
                     "REVISION",
                     "SPINDLE-DIRECTION",
                     "SPINDLE-KEY",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "INSTRUMENT-3WAY",
                  isImplemented: true,
                  connectors: new[] { 3 },
                  searchStrings: new[] {
                     "3-wege-instrument",
                     "dreiwege-instrument",
                     "3-way instrument",
                     "instrument",
                     "messgerät",
                     "messinstrument",
                     "sensor",
                     "temperature",
                     "temperature indicator",
                     "temperatur",
                     "temperaturanzeige",
                     "temperaturfühler",
                     "pressure",
                     "druck",
                     "indicator",
                     "thermometer"
                  },
                  possibleSKeys: new[] {
                     DefineSKey( "C3**", "Skey_Name_C3**" ),
                     DefineSKey( "H3**", "Skey_Name_H3**" ),
                     DefineSKey( "M3**", "Skey_Name_M3**" ),
                     DefineSKey( "S3**", "Skey_Name_S3**" )
                  },
                  mandatoryAttributes: new string[] {
                     "END-POINT",
                     "END-POINT",
                     "END-POINT",
                     "CENTRE-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new string[] {
                     "DIRECTION",
                     "NAME",
                     "Tag",
                     "REVISION",
                     "SPINDLE-DIRECTION",
                     "SPINDLE-SKEY",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "INSTRUMENT-4WAY",
                  isImplemented: true,
                  connectors: new[] { 4 },
                  searchStrings: new[] {
                     "4-wege-instrument",
                     "vierwege-instrument",
                     "4-way instrument",
                     "instrument",
                     "messgerät",
                     "messinstrument",
                     "sensor",
                     "temperature",
                     "temperature indicator",
                     "temperatur",
                     "temperaturanzeige",
                     "temperaturfühler",
                     "pressure",
                     "druck",
                     "indicator",
                     "thermometer"
                  },
                  possibleSKeys: new[] {
                     DefineSKey( "C4**", "Skey_Name_C4**" ),
                     DefineSKey( "H4**", "Skey_Name_H4**" ),
                     DefineSKey( "M4**", "Skey_Name_M4**" ),
                     DefineSKey( "S4**", "Skey_Name_S4**" )
                  },
                  mandatoryAttributes: new string[] {
                     "END-POINT",
                     "END-POINT",
                     "END-POINT",
                     "END-POINT",
                     "CENTRE-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new string[] {
                     "DIRECTION",
                     "NAME",
                     "Tag",
                     "REVISION",
                     "SPINDLE-DIRECTION",
                     "SPINDLE-SKEY",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "INSTRUMENT-ANGLE",
                  isImplemented: true,
                  connectors: new int[] { 2 },
                  searchStrings: new[] {
                     "winkelinstrument",
                     "eckinstrument",
                     "angle instrument",
                     "instrument",
                     "messgerät",
                     "messinstrument",
                     "sensor",
                     "temperature",
                     "temperature indicator",
                     "temperatur",
                     "temperaturanzeige",
                     "temperaturfühler",
                     "pressure",
                     "druck",
                      "indicator",
                     "thermometer"
                  },
                  possibleSKeys: new[] {
                     DefineSKey( "CA**", "Skey_Name_CA**" ),
                     DefineSKey( "HA**", "Skey_Name_HA**" ),
                     DefineSKey( "IA**", "Skey_Name_IA**" ),
                     DefineSKey( "MA**", "Skey_Name_MA**" ),
                     DefineSKey( "RA**", "Skey_Name_RA**" ),
                     DefineSKey( "SA**", "Skey_Name_SA**" ),
                     DefineSKey( "XA**", "Skey_Name_XA**" )
                  },
                  mandatoryAttributes: new string[] {
                     "END-POINT",
                     "END-POINT",
                     "CENTRE-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new string[] {
                     "NAME",
                     "Tag",
                     "REVISION",
                     "SPINDLE-DIRECTION",
                     "SPINDLE-KEY",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "INSTRUMENT-DIAL",
                  isImplemented: true,
                  connectors: new int[] { 1 },
                  searchStrings: new[] {
                     "manometer",
                     "anzeigeinstrument",
                     "messuhr",
                     "instrument dial",
                     "instrument",
                     "messgerät",
                     "messinstrument",
                     "sensor",
                     "temperature",
                     "temperature indicator",
                     "temperatur",
                     "temperaturanzeige",
                     "temperaturfühler",
                     "pressure",
                     "druck",
                     "indicator",
                     "thermometer"
                  },
                  possibleSKeys: new[] {
                     DefineSKey( "ID**", "Skey_Name_ID**" )
                  },
                  mandatoryAttributes: new string[] {
                     "END-POINT",
                     "CO-ORDS",
                     "SKEY"
                  },
                  supplementaryAttributes: new string[] {
                     "DIAL-FACE-DIRECTION",
                     "DIRECTION",
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "LAPJOINT-STUBEND (Stub-End Type)",
                  isImplemented: false,
                  connectors: new[] { 2 },
                  searchStrings: new[] { "vorschweißbund", "bördel", "bördelbund", "stub end", "lap joint" },
                  possibleSKeys: new[] {
                     DefineSKey( "FLSE", "Skey_Name_FLSE" )
                  },
                  mandatoryAttributes: new string[] {
                     "END-POINT",
                     "END-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new string[] {
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "MISC-COMPONENT",
                  isImplemented: true,
                  connectors: new[] { 2 },
                  searchStrings: new[] { "kompensator", "compensator", "expansion", "bellow" },
                  possibleSKeys: new[] {
                     DefineSKey( "CH**", "Skey_Name_CH**" ),
                     DefineSKey( "EX**", "Skey_Name_EX**" ),
                     DefineSKey( "FX**", "Skey_Name_FX**" ),
                     DefineSKey( "NC**", "Skey_Name_NC**" )
                  },
                  mandatoryAttributes: new string[] {
                     "END-POINT",
                     "END-POINT",
                     "CENTRE-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new string[] {
                     "DIRECTION",
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "MISC-COMPONENT-ANGLE",
                  isImplemented: true,
                  connectors: new[] { 2 },
                  searchStrings: Array.Empty<string>(),
                  possibleSKeys: new[] {
                     DefineSKey( "BA**", "Skey_Name_BA**" )
                  },
                  mandatoryAttributes: new string[] {
                     "END-POINT",
                     "END-POINT",
                     "CENTRE-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new string[] {
                     "NAME",
                     "Tag",
                     "REVISION",
                     "SPINDLE-DIRECTION",
                     "SPINDLE-SKEY",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "MISC-COMPONENT-OFFSET (Non-Primary Direction)",
                  isImplemented: false,
                  connectors: new[] { 2 },
                  searchStrings: Array.Empty<string>( ),
                  possibleSKeys: new[] {
                     DefineSKey( "BO**", "Skey_Name_BO**" )
                  },
                  mandatoryAttributes: new string[] {
                     "END-POINT",
                     "END-POINT",
                     "CENTRE-POINT",
                     "CENTRE-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new string[] {
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "MISC-COMPONENT-RETURN",
                  isImplemented: false,
                  connectors: new[] { 2 },
                  searchStrings: Array.Empty<string>( ),
                  possibleSKeys: new[] {
                     DefineSKey( "BR**", "Skey_Name_BR**" )
                  },
                  mandatoryAttributes: new string[] {
                     "END-POINT",
                     "END-POINT",
                     "CENTRE-POINT",
                     "CENTRE-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new string[] {
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "MISC-HYGIENIC",
                  isImplemented: true,
                  connectors: new[] { 2 },
                  searchStrings: new[] { "hygienebauteil", "hygienic component", "sanitary component" },
                  possibleSKeys: new[] {
                     DefineSKey( "ADMF", "Skey_Name_ADMF" ),
                     DefineSKey( "ADMM", "Skey_Name_ADMM" ),
                     DefineSKey( "BBC", "Skey_Name_BBC" ),
                     DefineSKey( "BBE", "Skey_Name_BBE" ),
                     DefineSKey( "BM", "Skey_Name_BM" ),
                     DefineSKey( "BP", "Skey_Name_BP" ),
                     DefineSKey( "BTP", "Skey_Name_BTP" ),
                     DefineSKey( "DVP", "Skey_Name_DVP" )
                  },
                  mandatoryAttributes: new[] {
                     "END-POINT",
                     "END-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "NAME",
                     "Tag",
                     "REVISION",
                     "WEIGHT"
                  }
               ),
               DefineComponentType(
                  name: "OLET",
                  isImplemented: true,
                  connectors: new[] { 2 },
                  searchStrings: new[] { "abzweigstutzen", "olet", "weldolet", "sockolet", "threadolet", "stutzen" },
                  possibleSKeys: new[] {
                     DefineSKey( "HCSC", "Skey_Name_HCSC", "SC" ),
                     DefineSKey( "HCSW", "Skey_Name_HCSW", "SW" ),
                     DefineSKey( "LABW", "Skey_Name_LABW", "BW" ),
                     DefineSKey( "LASC", "Skey_Name_LASC", "SC" ),
                     DefineSKey( "LASW", "Skey_Name_LASW", "SW" ),
                     DefineSKey( "NI**", "Skey_Name_NI**" ),
                     DefineSKey( "SKSW", "Skey_Name_SKSW", "SW" ),
                     DefineSKey( "SWBW", "Skey_Name_SWBW", "BW" ),
                     DefineSKey( "THSC", "Skey_Name_THSC", "SC" ),
                     DefineSKey( "WTBW", "Skey_Name_WTBW", "BW" )
                  },
                  mandatoryAttributes: new[] {
                     "CENTRE-POINT",
                     "BRANCH1-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "PIPE",
                  isImplemented: true,
                  connectors: new[] { 2 },
                  searchStrings: new[] { "rohr", "leitung", "pipe" },
                  possibleSKeys: Array.Empty<SKey>( ),
                  mandatoryAttributes: new[] {
                     "END-POINT",
                     "END-POINT"
                  },
                  supplementaryAttributes: new[] {
                     "CUT-PIECE-ALLOWANCE",
                     "CUT-PIECE-LENGTH",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "PIPE-FIXED",
                  isImplemented: true,
                  connectors: new[] { 2 },
                  searchStrings: new[] { "festes rohr", "fixed pipe" },
                  possibleSKeys: new[] {
                     DefineSKey( "FPFL", "Skey_Name_FPFL", "FL" ),
                     DefineSKey( "FPLC", "Skey_Name_FPLC", "LC" ),
                     DefineSKey( "FPLN", "Skey_Name_FPLN", "LN" ),
                     DefineSKey( "FPMP", "Skey_Name_FPMP", "MP" ),
                     DefineSKey( "FPPL", "Skey_Name_FPPL", "PL" ),
                     DefineSKey( "FPRG", "Skey_Name_FPRG" )
                  },
                  mandatoryAttributes: new[] {
                     "END-POINT",
                     "END-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "REDUCER-CONCENTRIC",
                  isImplemented: true,
                  connectors: new[] { 2 },
                  searchStrings: new[] { "reduzierung", "reduzierer", "reducer", "konzentrische reduzierung", "reduzierung konzentrisch", "konzentrischer reduzierer", "concentric reducer" },
                  possibleSKeys: new[] {
                     DefineSKey( "CPBW", "Skey_Name_CPBW", "BW" ),
                     DefineSKey( "CPFL", "Skey_Name_CPFL", "FL" ),
                     DefineSKey( "CSBW", "Skey_Name_CSBW", "BW" ),
                     DefineSKey( "CSFL", "Skey_Name_CSFL", "FL" ),
                     DefineSKey( "RBSC", "Skey_Name_RBSC", "SC" ),
                     DefineSKey( "RBSW", "Skey_Name_RBSW", "SW" ),
                     DefineSKey( "RC**", "Skey_Name_RC**" ),
                     DefineSKey( "RNSC", "Skey_Name_RNSC", "SC" ),
                     DefineSKey( "RFPL", "Skey_Name_RFPL", "PL" )
                  },
                  mandatoryAttributes: new[] {
                     "END-POINT",
                     "END-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "REDUCER-CONCENTRIC-TEED",
                  isImplemented: false,
                  connectors: new[] { 3 },
                  searchStrings: new[] { "reduzierung", "reduzierer", "reducer", "konzentrischer reduzierabzweig", "concentric reducing tee" },
                  possibleSKeys: new[] {
                     DefineSKey( "CTBW", "Skey_Name_CTBW", "BW" ),
                     DefineSKey( "CTFL", "Skey_Name_CTFL", "FL" ),
                     DefineSKey( "CTSC", "Skey_Name_CTSC", "SC" ),
                     DefineSKey( "CTSW", "Skey_Name_CTSW", "SW" ),
                     DefineSKey( "CZBW", "Skey_Name_CZBW", "BW" ),
                     DefineSKey( "CZFL", "Skey_Name_CZFL", "FL" ),
                     DefineSKey( "CXBW", "Skey_Name_CXBW", "BW" ),
                     DefineSKey( "CXFL", "Skey_Name_CXFL", "FL" )
                  },
                  mandatoryAttributes: new[] {
                     "END-POINT",
                     "END-POINT",
                     "BRANCH1-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "REDUCER-ECCENTRIC",
                  isImplemented: true,
                  connectors: new[] { 2 },
                  searchStrings: new[] { "reduzierung", "reduzierer", "reducer", "exzentrische reduzierung", "reduzierung exzentrisch", "exzentrischer reduzierer", "eccentric reducer" },
                  possibleSKeys: new[] {
                     DefineSKey( "EPBW", "Skey_Name_EPBW", "BW" ),
                     DefineSKey( "EPFL", "Skey_Name_EPFL", "FL" ),
                     DefineSKey( "ESBW", "Skey_Name_ESBW", "BW" ),
                     DefineSKey( "ESFL", "Skey_Name_ESFL", "FL" ),
                     DefineSKey( "RE**", "Skey_Name_RE**" )
                  },
                  mandatoryAttributes: new[] {
                     "END-POINT",
                     "END-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "DIRECTION",
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "REDUCER-ECCENTRIC-TEED",
                  isImplemented: false,
                  connectors: new[] { 3 },
                  searchStrings: new[] { "reduzierung", "reduzierer", "reducer", "exzentrischer reduzierabzweig", "eccentric reducing tee" },
                  possibleSKeys: new[] {
                     DefineSKey( "EXBW", "Skey_Name_EXBW", "BW" ),
                     DefineSKey( "EXFL", "Skey_Name_EXFL", "FL" ),
                     DefineSKey( "EZBW", "Skey_Name_EZBW", "BW" ),
                     DefineSKey( "EZFL", "Skey_Name_EZFL", "FL" ),
                     DefineSKey( "OTBW", "Skey_Name_OTBW", "BW" ),
                     DefineSKey( "OTFL", "Skey_Name_OTFL", "FL" ),
                     DefineSKey( "OTSC", "Skey_Name_OTSC", "SC" )
                  },
                  mandatoryAttributes: new[] {
                     "END-POINT",
                     "END-POINT",
                     "BRANCH1-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "DIRECTION",
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "SAFETY-DISC",
                  isImplemented: true,
                  connectors: new[] { 2 },
                  searchStrings: new[] { "berstscheibe", "rupture disc", "safety disc" },
                  possibleSKeys: new[] {
                     DefineSKey( "RD", "Skey_Name_RD" )
                  },
                  mandatoryAttributes: new[] {
                     "END-POINT",
                     "END-POINT",
                     "CENTRE-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "SUPPORT",
                  isImplemented: true,
                  connectors: new[] { 2 },
                  searchStrings: new[] { "rohrhalterung", "halterung", "aufhängung", "support", "pipe support" },
                  possibleSKeys: new[] {
                     DefineSKey( "ANCH", "Skey_Name_ANCH" ),
                     DefineSKey( "GUID", "Skey_Name_GUID" ),
                     DefineSKey( "HANG", "Skey_Name_HANG" ),
                     DefineSKey( "SKID", "Skey_Name_SKID" ),
                     DefineSKey( "SPRG", "Skey_Name_SPRG" ),
                     DefineSKey( "SLVE", "Skey_Name_SLVE" )
                  },
                  mandatoryAttributes: new[] {
                     "CO-ORDS",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "DIRECTION",
                     "NAME",
                     "Tag",
                     "REVISION",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "TEE",
                  isImplemented: true,
                  connectors: new[] { 3 },
                  searchStrings: new[] { "t-stück", "teestück", "abzweig", "tee" },
                  possibleSKeys: new[] {
                     DefineSKey( "TE**", "Skey_Name_TE**" ),
                     DefineSKey( "TS**", "Skey_Name_TS**" )
                  },
                  mandatoryAttributes: new[] {
                     "END-POINT",
                     "END-POINT",
                     "CENTRE-POINT",
                     "BRANCH1-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "TEE-SET-ON",
                  isImplemented: false,
                  connectors: new[] { 1 },
                  searchStrings: new[] { "aufgesetzter abzweig", "set-on tee", "set-on branch" },
                  possibleSKeys: new[] {
                     DefineSKey( "TERF", "Skey_Name_TERF" ),
                     DefineSKey( "TESO", "Skey_Name_TESO" ),
                     DefineSKey( "TPUL", "Skey_Name_TPUL" ),
                     DefineSKey( "TYSO", "Skey_Name_TYSO" )
                  },
                  mandatoryAttributes: new[] {
                     "CENTRE-POINT",
                     "BRANCH1-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "TEE-STUB",
                  isImplemented: false,
                  connectors: new[] { 1 },
                  searchStrings: new[] { "abzweigstutzen", "stub tee", "tee stub" },
                  possibleSKeys: new[] {
                     DefineSKey( "TERF", "Skey_Name_TERF" ),
                     DefineSKey( "TESO", "Skey_Name_TESO" ),
                     DefineSKey( "TPUL", "Skey_Name_TPUL" ),
                     DefineSKey( "TYSO", "Skey_Name_TYSO" )
                  },
                  mandatoryAttributes: new[] {
                     "CENTRE-POINT",
                     "BRANCH1-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "TRAP",
                  isImplemented: true,
                  connectors: new[] { 2 },
                  searchStrings: new[] { "kondensatableiter", "dampfableiter", "steam trap", "trap" },
                  possibleSKeys: new[] {
                     DefineSKey( "TI**", "Skey_Name_TI**" )
                  },
                  mandatoryAttributes: new[] {
                     "END-POINT",
                     "END-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "TRAP-ANGLE",
                  isImplemented: true,
                  connectors: new[] { 2 },
                  searchStrings: new[] { "winkel-kondensatableiter", "winkel-dampfableiter", "angle trap", "trap" },
                  possibleSKeys: new[] {
                     DefineSKey( "TA**", "Skey_Name_TA**" )
                  },
                  mandatoryAttributes: new[] {
                     "END-POINT",
                     "END-POINT",
                     "CENTRE-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "TRAP-OFFSET",
                  isImplemented: false,
                  connectors: new[] { 2 },
                  searchStrings: new[] { "versatz-kondensatableiter", "offset trap" },
                  possibleSKeys: new[] {
                     DefineSKey( "TO**", "Skey_Name_TO**" )
                  },
                  mandatoryAttributes: new[] {
                     "END-POINT",
                     "END-POINT",
                     "CENTRE-POINT",
                     "CENTRE-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "TRAP-RETURN",
                  isImplemented: false,
                  connectors: new[] { 2 },
                  searchStrings: new[] { "rücklauf-kondensatableiter", "return trap" },
                  possibleSKeys: new[] {
                     DefineSKey( "TR**", "Skey_Name_TR**" )
                  },
                  mandatoryAttributes: new[] {
                     "END-POINT",
                     "END-POINT",
                     "CENTRE-POINT",
                     "CENTRE-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "UNION",
                  isImplemented: true,
                  connectors: new[] { 2 },
                  searchStrings: new[] { "verschraubung", "rohrverschraubung", "union" },
                  possibleSKeys: new[] {
                     DefineSKey( "UNSC", "Skey_Name_UNSC", "SC" ),
                     DefineSKey( "UNSW", "Skey_Name_UNSW", "SW" )
                  },
                  mandatoryAttributes: new[] {
                     "END-POINT",
                     "END-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "VALVE",
                  isImplemented: true,
                  connectors: new[] { 2 },
                  searchStrings: new[] { "armatur", "ventil", "schieber", "hahn", "klappe", "valve", "kugelhahn", "klappe" },
                  possibleSKeys: new[] {
                     DefineSKey( "VB**", "Skey_Name_VB**" ),
                     DefineSKey( "VC**", "Skey_Name_VC**" ),
                     DefineSKey( "VD**", "Skey_Name_VD**" ),
                     DefineSKey( "VG**", "Skey_Name_VG**" ),
                     DefineSKey( "VK**", "Skey_Name_VK**" ),
                     DefineSKey( "VN**", "Skey_Name_VN**" ),
                     DefineSKey( "VP**", "Skey_Name_VP**" ),
                     DefineSKey( "VR**", "Skey_Name_VR**" ),
                     DefineSKey( "VS**", "Skey_Name_VS**" ),
                     DefineSKey( "VT**", "Skey_Name_VT**" ),
                     DefineSKey( "VV**", "Skey_Name_VV**" ),
                     DefineSKey( "VX**", "Skey_Name_VX**" ),
                     DefineSKey( "VY**", "Skey_Name_VY**" )
                  },
                  mandatoryAttributes: new[] {
                     "END-POINT",
                     "END-POINT",
                     "CENTRE-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "DIRECTION",
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "VALVE-3WAY",
                  isImplemented: true,
                  connectors: new[] { 3 },
                  searchStrings: new[] { "3-wege-ventil", "dreiwegeventil", "3-way valve" },
                  possibleSKeys: new[] {
                     DefineSKey( "K3**", "Skey_Name_K3**" ), 
                     DefineSKey( "V3**", "Skey_Name_V3**" ),
                     DefineSKey( "3D**", "Skey_Name_3D**" ),
                     DefineSKey( "3Z**", "Skey_Name_3Z**" )
                  },
                  mandatoryAttributes: new string[] {
                     "END-POINT",
                     "END-POINT",
                     "END-POINT",
                     "CENTRE-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new string[] {
                     "DIRECTION",
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "VALVE-4WAY",
                  isImplemented: true,
                  connectors: new[] { 4 },
                  searchStrings: new[] { "4-wege-ventil", "vierwegeventil", "4-way valve" },
                  possibleSKeys: new[] {
                     DefineSKey( "4D**", "Skey_Name_4D**" ),
                     DefineSKey( "4Z**", "Skey_Name_4Z**" ),
                     DefineSKey( "V4**", "Skey_Name_V4**" )
                  },
                  mandatoryAttributes: new string[] {
                     "END-POINT",
                     "END-POINT",
                     "END-POINT",
                     "END-POINT",
                     "CENTRE-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new string[] {
                     "DIRECTION",
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "VALVE-ANGLE",
                  isImplemented: true,
                  connectors: new[] { 2 },
                  searchStrings: new[] { "eckventil", "winkelventil", "angle valve" },
                  possibleSKeys: new[] {
                     DefineSKey( "AR**", "Skey_Name_AR**" ),
                     DefineSKey( "AV**", "Skey_Name_AV**" ),
                     DefineSKey( "AX**", "Skey_Name_AX**" )
                  },
                  mandatoryAttributes: new[] {
                     "END-POINT",
                     "END-POINT",
                     "CENTRE-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "DIRECTION",
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               ),
               DefineComponentType(
                  name: "Y-PIECE-FITTING",
                  isImplemented: false,
                  connectors: new[] { 3 },
                  searchStrings: new[] { "y-stück", "y-abzweig", "y-piece", "wye fitting" },
                  possibleSKeys: new[] {
                     DefineSKey( "TY**", "Skey_Name_TY**" )
                  },
                  mandatoryAttributes: new[] {
                     "END-POINT",
                     "CENTRE-POINT",
                     "BRANCH1-POINT",
                     "BRANCH2-POINT",
                     "SKEY"
                  },
                  supplementaryAttributes: new[] {
                     "NAME",
                     "Tag",
                     "REVISION",
                     "TRACING",
                     "WEIGHT",
                     "COMPONENT-ATTRIBUTE1",
                     "COMPONENT-ATTRIBUTE2",
                     "COMPONENT-ATTRIBUTE3",
                     "COMPONENT-ATTRIBUTE4",
                     "COMPONENT-ATTRIBUTE5"
                  }
               )
            };
      }

      /// <summary>
      /// Builds one ComponentType from the literal arguments. Each string and SKey array is copied
      /// into a new List, so the array literals are not shared with the result, while the
      /// connectors array is passed on unwrapped. A null array for searchStrings, possibleSKeys,
      /// mandatoryAttributes or supplementaryAttributes makes the List constructor throw
      /// ArgumentNullException, which is why empty entries pass Array.Empty instead of null.
      /// minimumConnectorCount defaults to null. Only EQUIPMENT sets it, to 1, and it does so
      /// alongside an empty connectors array.
      /// </summary>
      private static ComponentType DefineComponentType( string name, bool isImplemented, int[] connectors, string[] searchStrings, SKey[] possibleSKeys, string[] mandatoryAttributes, string[] supplementaryAttributes, int? minimumConnectorCount = null )
      {
         // The constructor takes isImplemented last, after the four lists, while this helper takes
         // it second. The named arguments in CreateComponentTypes keep every entry independent of
         // that order. MinimumConnectorCount is set by an object initializer, so the assignment
         // runs after the constructor has finished and replaces any value the constructor gave the
         // property. As a result every entry except EQUIPMENT ends up with null there.
         return new ComponentType( name, connectors, new List<string>( searchStrings ), new List<SKey>( possibleSKeys ), new List<string>( mandatoryAttributes ), new List<string>( supplementaryAttributes ), isImplemented ) {
            MinimumConnectorCount = minimumConnectorCount
         };
      }

      /// <summary>
      /// Builds one symbol key from its code and its name string, and defaultEndType stays null
      /// unless given. In this catalogue every name is the code with Skey_Name_ in front, for
      /// example FLWN with Skey_Name_FLWN. Every code ending in ** is defined without a default end
      /// type. Each call returns a separate object, so keys listed under two types, such as TERF,
      /// TESO, TPUL and TYSO under both TEE-SET-ON and TEE-STUB, never share an instance.
      /// </summary>
      private static SKey DefineSKey( string key, string name, string defaultEndType = null )
      {
         // The third constructor argument is always null here, so keys built through this helper
         // differ only in code, name and default end type.
         return new SKey( key, name, null, defaultEndType );
      }

      /// <summary>
      /// Returns the pipe end types, each as a display name, a two-letter code and a boolean flag,
      /// in a new array of new objects on every call. The codes are the same strings passed as
      /// default end types to DefineSKey, for example BW on FLWN, FOWN and JFWN, or SC on the
      /// screwed coupling and union keys. A code renamed here and not in those calls leaves the
      /// key's default end type with no matching entry in this list.
      /// </summary>
      internal static PlaceholderEndType[] CreatePlaceholderEndTypes( )
      {
         // The third argument is true only for Screwed, Push Fit and Glued, and false for the
         // other seven. The array order is declaration order, with Butt Weld first and Flared
         // last.
         return new[] {
               new PlaceholderEndType( "Butt Weld", "BW", false ),
               new PlaceholderEndType( "Compression", "CP", false ),
               new PlaceholderEndType( "Socket Weld", "SW", false ),
               new PlaceholderEndType( "Flanged", "FL", false ),
               new PlaceholderEndType( "Screwed", "SC", true ),
               new PlaceholderEndType( "Plain End", "PL", false ),
               new PlaceholderEndType( "Push Fit", "PF", true ),
               new PlaceholderEndType( "Glued", "GL", true ),
               new PlaceholderEndType( "Clamped", "CL", false ),
               new PlaceholderEndType( "Flared", "FA", false )
            };
      }

      /// <summary>
      /// Returns one definition per optional attribute name, each paired with a description key of
      /// the form DESC_SUPP_PARAM_ followed by an abbreviation. The numbered families share one
      /// description key: COMPONENT-ATTRIBUTE1 to 5 all use DESC_SUPP_PARAM_CA, and
      /// SPOOL-ATTRIBUTE1 to 5 all use DESC_SUPP_PARAM_SA. The five entries in each family
      /// therefore differ only by name. Like the other factories, this builds a new array and new
      /// objects on every call.
      /// </summary>
      internal static SupplementaryAttributeDefinition[] CreateSupplementaryAttributes( )
      {
         // Names are spelled here as in the supplementaryAttributes lists of CreateComponentTypes,
         // for example CUT-PIECE-LENGTH, DIAL-FACE-DIRECTION and SPINDLE-SKEY. A name changed on
         // only one side leaves the two out of step. Entries run alphabetically from
         // CUT-PIECE-ALLOWANCE to WEIGHT, with the COMPONENT-ATTRIBUTE family placed after them at
         // the end.
         return new[] {
               new SupplementaryAttributeDefinition( "CUT-PIECE-ALLOWANCE", "DESC_SUPP_PARAM_CPA", string.Empty ),
               new SupplementaryAttributeDefinition( "CUT-PIECE-LENGTH", "DESC_SUPP_PARAM_CPL", string.Empty ),
               new SupplementaryAttributeDefinition( "DIAL-FACE-DIRECTION", "DESC_SUPP_PARAM_DFD", string.Empty ),
               new SupplementaryAttributeDefinition( "DIRECTION", "DESC_SUPP_PARAM_D", string.Empty ),
               new SupplementaryAttributeDefinition( "FLAT-DIRECTION", "DESC_SUPP_PARAM_FD", string.Empty ),
               new SupplementaryAttributeDefinition( "INSULATION", "DESC_SUPP_PARAM_I", string.Empty ),
               new SupplementaryAttributeDefinition( "NAME or TAG", "DESC_SUPP_PARAM_NoT", string.Empty ),
               new SupplementaryAttributeDefinition( "REVISION", "DESC_SUPP_PARAM_R", string.Empty ),
               new SupplementaryAttributeDefinition( "SPINDLE-DIRECTION", "DESC_SUPP_PARAM_SD", string.Empty ),
               new SupplementaryAttributeDefinition( "SPINDLE-KEY", "DESC_SUPP_PARAM_SK", string.Empty ),
               new SupplementaryAttributeDefinition( "SPINDLE-SKEY", "DESC_SUPP_PARAM_SS", string.Empty ),
               new SupplementaryAttributeDefinition( "SPOOL-ATTRIBUTE1", "DESC_SUPP_PARAM_SA", string.Empty ),
               new SupplementaryAttributeDefinition( "SPOOL-ATTRIBUTE2", "DESC_SUPP_PARAM_SA", string.Empty ),
               new SupplementaryAttributeDefinition( "SPOOL-ATTRIBUTE3", "DESC_SUPP_PARAM_SA", string.Empty ),
               new SupplementaryAttributeDefinition( "SPOOL-ATTRIBUTE4", "DESC_SUPP_PARAM_SA", string.Empty ),
               new SupplementaryAttributeDefinition( "SPOOL-ATTRIBUTE5", "DESC_SUPP_PARAM_SA", string.Empty ),
               new SupplementaryAttributeDefinition( "SPOOL-IDENTIFIER", "DESC_SUPP_PARAM_SI", string.Empty ),
               new SupplementaryAttributeDefinition( "TRACING", "DESC_SUPP_PARAM_T", string.Empty ),
               new SupplementaryAttributeDefinition( "UNIQUE-COMPONENT-IDENTIFIER", "DESC_SUPP_PARAM_UCI", string.Empty ),
               new SupplementaryAttributeDefinition( "WEIGHT", "DESC_SUPP_PARAM_W", string.Empty ),
               new SupplementaryAttributeDefinition( "COMPONENT-ATTRIBUTE1", "DESC_SUPP_PARAM_CA", string.Empty ),
               new SupplementaryAttributeDefinition( "COMPONENT-ATTRIBUTE2", "DESC_SUPP_PARAM_CA", string.Empty ),
               new SupplementaryAttributeDefinition( "COMPONENT-ATTRIBUTE3", "DESC_SUPP_PARAM_CA", string.Empty ),
               new SupplementaryAttributeDefinition( "COMPONENT-ATTRIBUTE4", "DESC_SUPP_PARAM_CA", string.Empty ),
               new SupplementaryAttributeDefinition( "COMPONENT-ATTRIBUTE5", "DESC_SUPP_PARAM_CA", string.Empty )
            };
      }
   }
}

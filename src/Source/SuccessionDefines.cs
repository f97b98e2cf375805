/*
 * Loads the succession definitions from an XML file in the module folder into two lookup tables,
 * one keyed by kingdom id and one keyed by culture id. Each entry is a SuccessionType object built
 * from the element's succ_type attribute. verify_integrity is checked first, then
 * populate_succession rebuilds both tables. Optional term and rebel_discontent attributes
 * overwrite the values that the type's constructor set.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using TaleWorlds.Library;

namespace Succession
{
    class SuccessionDefines
    {
        /// <summary>
        /// Resolved against the game's base path, so the file is expected under Modules/Succession.
        /// </summary>
        public static string _path = $"{BasePath.Name}Modules/Succession/succession_defines.xml";
        public static string _dat_path = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/Mount and Blade II Bannerlord/SuccessionDat/";
        public static string _dat_filename = ".dat";
        /// <summary>
        /// Keyed by kingdom StringId. HeroKilled consults this table before successions_culture, so
        /// a kingdom entry wins over its culture's entry.
        /// </summary>
        public static Dictionary<string, SuccessionType> successions;
        public static Dictionary<string, SuccessionType> successions_culture;
		//  =============================================================================
        public static bool verify_integrity()
        {
			// Only existence is checked; malformed XML or bad attributes show up later, inside
			// populate_succession's catch.
			if (!System.IO.File.Exists(_path))
			{
				return false;
			}
            return true;
        }
		//  =============================================================================
        public static void populate_succession()
        {
            try
            {
                // Both tables are replaced on every call, so loading another save rebuilds them
                // from the file instead of adding to the previous ones.
                successions = new Dictionary<string, SuccessionType>();
                successions_culture = new Dictionary<string, SuccessionType>();
                // Only direct children of the root named kingdom are read here; the file is parsed
                // a second time below for culture elements.
                var xElem = XElement.Load(_path).Elements("kingdom");
                foreach (XElement xe in xElem)
                {
                    // A repeated StringId or a missing one throws here, and the catch below then
                    // ends the whole load, leaving every later element out of the tables,
                    // including all culture entries.
                    successions.Add(xe.Attribute("StringId").Value, create_from_xml(xe));

                    // The starting values -1 and 1000 are only out-parameter placeholders. The
                    // object's field is written only when the attribute exists and parses, so an
                    // absent or unparsable value keeps the constructor's value, for example 75 for
                    // PlebianElective rather than 1000.
                    float term = -1;
                    if (xe.Attribute("term") != null && Single.TryParse(xe.Attribute("term").Value, out term))
                    {
                        successions[xe.Attribute("StringId").Value].term_limit = term;
                    }

                    float rebel_discontent = 1000;
                    if (xe.Attribute("rebel_discontent") != null && Single.TryParse(xe.Attribute("rebel_discontent").Value, out rebel_discontent))
                    {
                        successions[xe.Attribute("StringId").Value].rebel_discontent = rebel_discontent;
                    }
                }
                var xElemCult = XElement.Load(_path).Elements("culture");
                foreach (XElement xe in xElemCult)
                {
                    successions_culture.Add(xe.Attribute("StringId").Value, create_from_xml(xe));

                    float term = -1;
                    if (xe.Attribute("term") != null && Single.TryParse(xe.Attribute("term").Value, out term))
                    {
                        successions_culture[xe.Attribute("StringId").Value].term_limit = term;
                    }

                    float rebel_discontent = 1000;
                    if (xe.Attribute("rebel_discontent") != null && Single.TryParse(xe.Attribute("rebel_discontent").Value, out rebel_discontent))
                    {
                        successions_culture[xe.Attribute("StringId").Value].rebel_discontent = rebel_discontent;
                    }
                }
            }
            catch (Exception err)
            {
                Debug.Print(err.Message, 0, Debug.DebugColor.Red, 17592186044416UL);
            }
        }
        //  =============================================================================
        public static SuccessionType create_from_xml(XElement element)
        {
            // A missing succ_type attribute throws here and is caught by populate_succession; any
            // unrecognized value falls through to Hereditary.
            var id = element.Attribute("succ_type").Value;
            switch (id)
            {
                case "Hereditary":
                    return new Hereditary();
                case "Inheritance":
                    return new Inheritance();
                case "Military":
                    return new Military();
                case "Oligarchical":
                    return new Oligarchical();
                case "LandowningElective":
                    return new LandowningElective();
                case "SenateElective":
                    return new SenateElective();
                case "PlebianElective":
                    return new PlebianElective();
				default:
					return new Hereditary();
            }
            
        }
    }
}

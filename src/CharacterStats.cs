/*
 * Keeps a running picture of the logged-in character from incoming game network messages and sends
 * it, together with values read live from Decal's character filter, as one "character_stats"
 * payload over the plugin's WebSocket. The Process* handlers only update static fields: allegiance
 * details, luminance, titles and a filtered DWord property map. CollectAndSend reads those fields
 * at the moment it runs, so a handler that has not fired yet leaves its part empty or null in the
 * payload. Init should run before the handlers, because it sets the logger and returns all fields
 * to their empty sentinels. Every handler and the sender catch their own exceptions and only log
 * them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Decal.Adapter;
using Decal.Adapter.Wrappers;
using Decal.Interop.Filters;
using Decal.Filters;

using Newtonsoft.Json;

using MosswartMassacre;

namespace MosswartMassacre
{
    /// <summary>
    /// Captures and reports character information: allegiance, properties,
    /// attributes, skills, luminance, titles, and settings.
    /// </summary>
    public static class CharacterStats
    {
        /// <summary>
        /// Null until Init is called. Every log call uses ?. so that errors are dropped quietly
        /// rather than thrown when no logger is set.
        /// </summary>
        private static IPluginLogger _logger;

        // Allegiance info stored from AllegianceInfo_TreeResponse network messages
        private static string allegianceName;
        private static int allegianceSize;
        private static int followers;
        /// <summary>
        /// A default record has a null name, and CollectAndSend uses that null to send monarch or
        /// patron as null.
        /// </summary>
        private static MosswartMassacre.AllegianceInfoRecord monarch;
        private static MosswartMassacre.AllegianceInfoRecord patron;
        private static int allegianceRank;

        // QWord/DWord property tracking
        private static long luminanceEarned = -1;
        /// <summary>
        /// -1 means no value has been received, and the payload then sends null. Each handler
        /// overwrites the value only when it sees the matching key, so the last value reported
        /// wins.
        /// </summary>
        private static long luminanceTotal = -1;
        private static int currentTitle = -1;
        private static List<string> titlesList = new List<string>();

        // Property dictionary
        // Stores character properties from the DWord message dynamically.
        // Key = property ID, Value = property value.
        private static Dictionary<int, int> characterProperties = new Dictionary<int, int>();

        /// <summary>
        /// DWord keys to ignore; these are dropped rather than merged
        /// into the property dictionary.
        /// </summary>
        private static readonly HashSet<int> dwordBlacklist = new HashSet<int>
        {
            2, 5, 7, 10, 17, 19, 20, 24, 25, 26,
            28, 30, 33, 35, 36, 38, 43, 45,
            86, 87, 88, 89, 90, 91, 92, 98, 105, 106,
            107, 108, 109, 110, 111, 113, 114, 115, 117, 125,
            129, 131, 134, 158, 159, 160, 166, 170, 171, 172,
            174, 175, 176, 177, 178, 179, 188, 193, 270, 271, 272,
            293,
        };

        /// <summary>
        /// Resets every cached field to its "nothing received" state, which avoids carrying over
        /// another character's data. The logger argument may be null, and logging then becomes a
        /// no-op.
        /// </summary>
        internal static void Init(IPluginLogger logger = null)
        {
            _logger = logger;
            allegianceName = null;
            allegianceSize = 0;
            followers = 0;
            monarch = default;
            patron = default;
            allegianceRank = 0;
            luminanceEarned = -1;
            luminanceTotal = -1;
            currentTitle = -1;
            titlesList.Clear();
            characterProperties.Clear();
        }

        #region Network Message Handlers

        /// <summary>
        /// Processes an AllegianceInfo_TreeResponse message.
        /// Stores name, size, followers, monarch, patron and own rank.
        /// </summary>
        internal static void ProcessAllegianceInfoMessage(NetworkMessageEventArgs e)
        {
            // Fields are assigned one by one, so an exception partway through leaves a mix of new
            // values and earlier ones, for example a new allegianceName next to monarch and patron
            // that were already reset to default.
            try
            {
                allegianceName = e.Message.Value<string>("allegianceName");
                allegianceSize = e.Message.Value<int>("allegianceSize");
                followers = e.Message.Value<int>("followers");

                // These are cleared on each response, so a tree that no longer holds a monarch or
                // a patron sends null rather than a stale record. allegianceRank is not cleared
                // here and keeps its earlier value when the player is missing from the records.
                monarch = default;
                patron = default;

                MessageStruct records = e.Message.Struct("records");
                int playerId = Decal.Adapter.CoreManager.Current.CharacterFilter.Id;

                // Maps each character id to its treeParent id. The player's patron is found later
                // by looking up the player's own parent id among the records.
                Dictionary<int, int> treeParent = new Dictionary<int, int>();
                Dictionary<int, MosswartMassacre.AllegianceInfoRecord> recordsByCharacter = new Dictionary<int, MosswartMassacre.AllegianceInfoRecord>();

                for (int i = 0; i < records.Count; i++)
                {
                    var record = records.Struct(i);
                    int charId = record.Value<int>("character");
                    int parent = record.Value<int>("treeParent");
                    // When a character id appears twice, the later record replaces the earlier one
                    // in both maps.
                    treeParent[charId] = parent;
                    recordsByCharacter[charId] = new MosswartMassacre.AllegianceInfoRecord(
                        record.Value<string>("name"),
                        record.Value<int>("rank"),
                        record.Value<int>("race"),
                        record.Value<int>("gender")
                    );

                    // Monarch has treeParent <= 1 (0 or 1)
                    if (parent <= 1)
                    {
                        // Every record with parent 0 or 1 overwrites monarch, so if several
                        // records qualify, the last one in message order is kept.
                        monarch = recordsByCharacter[charId];
                    }
                }

                // Both checks are needed. The player must be in the tree, and the parent id must
                // also be one of the received records. If the parent is not among them, patron
                // stays default and is sent as null.
                if (treeParent.ContainsKey(playerId) && recordsByCharacter.ContainsKey(treeParent[playerId]))
                {
                    patron = recordsByCharacter[treeParent[playerId]];
                }

                // The player's own rank comes from the player's record. If the player is not in
                // the records, the previous rank is kept.
                if (recordsByCharacter.ContainsKey(playerId))
                {
                    allegianceRank = recordsByCharacter[playerId].rank;
                }
            }
            catch (Exception ex)
            {
                _logger?.Log($"[CharStats] Allegiance processing error: {ex.Message}");
            }
        }

        /// <summary>
        /// Processes a CharacterPropertiesMessage to extract QWord properties
        /// (luminance) and the dynamic DWord property dictionary.
        /// </summary>
        internal static void ProcessCharacterPropertyData(NetworkMessageEventArgs e)
        {
            try
            {
                // One message carries both the 64-bit and the 32-bit property lists, and they are
                // read in that order. If the qword part throws, the dword dictionary from the last
                // message is left as it was.
                MessageStruct properties = e.Message.Struct("properties");

                // Process QWords: key 6 = luminance earned, key 7 = luminance total
                MessageStruct qwords = properties.Struct("qwords");
                for (int i = 0; i < qwords.Count; i++)
                {
                    var qw = qwords.Struct(i);
                    long key = qw.Value<long>("key");
                    long value = qw.Value<long>("value");

                    // Only the two luminance keys from Constants are kept. Every other qword is
                    // read and then ignored.
                    if (key == Constants.AvailableLuminanceKey)
                        luminanceEarned = value;
                    else if (key == Constants.MaximumLuminanceKey)
                        luminanceTotal = value;
                }

                // Process DWords into dynamic dictionary
                MessageStruct dwords = properties.Struct("dwords");
                // The dictionary is rebuilt from scratch on every message, so properties missing
                // from a later message disappear instead of lingering.
                characterProperties.Clear();
                for (int i = 0; i < dwords.Count; i++)
                {
                    var dw = dwords.Struct(i);
                    int key = dw.Value<int>("key");
                    int value = dw.Value<int>("value");

                    // Skip keys listed in dwordBlacklist
                    if (dwordBlacklist.Contains(key)) continue;

                    // The indexer is used instead of Add, so a key repeated in one message keeps
                    // its last value and does not throw.
                    characterProperties[key] = value;
                }
            }
            catch (Exception ex)
            {
                _logger?.Log($"[CharStats] Property processing error: {ex.Message}");
            }
        }

        /// <summary>
        /// Processes a PlayerModule_PropertyInt64_Update message for luminance changes
        /// </summary>
        internal static void ProcessPropertyInt64Update(NetworkMessageEventArgs e)
        {
            try
            {
                byte[] rawData = e.Message.RawData;
                // The read below needs a 4-byte key at offset 5 and an 8-byte value at offset 9,
                // which ends at byte 17. Shorter messages are ignored, and both luminance fields
                // keep their values.
                if (rawData.Length < 17) return;

                // The raw bytes are decoded directly with BitConverter, which uses the machine's
                // byte order. The layout is fixed by these two offsets.
                int propertyKey = BitConverter.ToInt32(rawData, 5);
                long value = BitConverter.ToInt64(rawData, 9);

                if (propertyKey == Constants.AvailableLuminanceKey)
                    luminanceEarned = value;
                else if (propertyKey == Constants.MaximumLuminanceKey)
                    luminanceTotal = value;
            }
            catch (Exception ex)
            {
                _logger?.Log($"[CharStats] Int64 property update error: {ex.Message}");
            }
        }

        /// <summary>
        /// Processes a CharacterTitleTable message for player titles
        /// </summary>
        internal static void ProcessTitlesMessage(NetworkMessageEventArgs e)
        {
            try
            {
                MessageStruct titles = e.Message.Struct("titles");
                // The title list is replaced in full by each table message, keeping the order in
                // which the message lists them.
                titlesList.Clear();

                for (int i = 0; i < titles.Count; i++)
                {
                    var title = titles.Struct(i);
                    titlesList.Add(title.Value<string>("value"));
                }

                // Read after the list is rebuilt, so if this value fails to read, the new list is
                // kept next to the previous currentTitle.
                currentTitle = e.Message.Value<int>("current");
            }
            catch (Exception ex)
            {
                _logger?.Log($"[CharStats] Title processing error: {ex.Message}");
            }
        }

        /// <summary>
        /// Processes a CharacterSetCurrentTitle message
        /// </summary>
        internal static void ProcessSetTitleMessage(NetworkMessageEventArgs e)
        {
            try
            {
                // Changes only the current title. The title list stays as the last table message
                // left it.
                currentTitle = e.Message.Value<int>("title");
            }
            catch (Exception ex)
            {
                _logger?.Log($"[CharStats] Set title error: {ex.Message}");
            }
        }

        #endregion

        #region Data Collection & Send

        /// <summary>
        /// Collects all character data and sends to aggregator via WebSocket
        /// </summary>
        internal static void CollectAndSend()
        {
            // With the WebSocket turned off, nothing is collected, so none of the reads below run.
            if (!PluginCore.WebSocketEnabled) return;

            try
            {
                var cf = CoreManager.Current.CharacterFilter;
                // A fixed culture formats the birthday the same way on any machine, whatever its
                // regional settings.
                var culture = new CultureInfo("en-US");

                // 1. Attributes
                var attributes = new Dictionary<string, object>();
                foreach (AttributeInfoWrapper attr in cf.Attributes)
                {
                    // Names are lowercased to form the keys. If two attributes reduce to the same
                    // key, the later one overwrites the earlier.
                    attributes[attr.Name.ToLower()] = new
                    {
                        @base = attr.Base,
                        creation = attr.Creation
                    };
                }

                // 2. Vitals
                var vitals = new Dictionary<string, object>();
                foreach (SkillInfoWrapper vital in cf.Vitals)
                {
                    vitals[vital.Name.ToLower()] = new
                    {
                        @base = vital.Base
                    };
                }

                // 3. Skills
                var skills = new Dictionary<string, object>();
                // If the file service is missing or has another type, the skill loop is skipped
                // and skills is sent as an empty object.
                var fileService = CoreManager.Current.FileService as FileService;
                if (fileService != null)
                {
                    for (int i = 0; i < fileService.SkillTable.Length; i++)
                    {
                        SkillInfo skillInfo = null;
                        try
                        {
                            // Each skill in the skill table is looked up on the underlying COM
                            // character object by its id. There is no catch inside the loop, so
                            // one failing skill aborts the whole collection and goes to the outer
                            // catch, and nothing is sent.
                            skillInfo = cf.Underlying.get_Skill((eSkillID)fileService.SkillTable[i].Id);
                            string name = skillInfo.Name.ToLower().Replace(" ", "_");
                            string trainingStr = skillInfo.Training.ToString();
                            // Drops the first six characters of the training enum's name. A name
                            // of six characters or fewer is sent whole.
                            if (trainingStr.Length > 6)
                                trainingStr = trainingStr.Substring(6);

                            skills[name] = new
                            {
                                @base = skillInfo.Base,
                                training = trainingStr
                            };
                        }
                        finally
                        {
                            // Runs even when reading the skill throws, so the COM reference from
                            // get_Skill is released once per iteration.
                            if (skillInfo != null)
                            {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(skillInfo);
                                skillInfo = null;
                            }
                        }
                    }
                }

                // 4. Allegiance
                object allegiance = null;
                // allegianceName stays null until an allegiance response has set it, and in that
                // case the allegiance field is sent as null.
                if (allegianceName != null)
                {
                    allegiance = new
                    {
                        name = allegianceName,
                        monarch = monarch.name != null ? new { name = monarch.name, race = monarch.race, rank = monarch.rank, gender = monarch.gender } : null,
                        patron = patron.name != null ? new { name = patron.name, race = patron.race, rank = patron.rank, gender = patron.gender } : null,
                        rank = allegianceRank,
                        followers = followers
                    };
                }

                // 5. Derived calculations
                int pcLevel = cf.Level;
                // Property 230 is read live from the character filter, not from the
                // characterProperties dictionary.
                int monarchBonus = cf.GetCharProperty(230);
                // Example: level 100 with monarchBonus 0 gives 150*100 = 15000. With monarchBonus
                // 1 it adds 1*30*100 = 3000, for 18000.
                int maxVitae = 150 * pcLevel + (monarchBonus * 30 * pcLevel);

                // Send batched payload
                WebSocket.SendCharacterStatsAsync(new
                {
                    type = "character_stats",
                    timestamp = DateTime.UtcNow.ToString("o"),
                    characterName = cf.Name,
                    level = cf.Level,
                    race = cf.Race,
                    gender = cf.Gender,
                    birthday = cf.Birth.ToString(culture),
                    totalXp = cf.TotalXP,
                    unassignedXp = cf.UnassignedXP,
                    skillPoints = cf.SkillPoints,
                    deaths = cf.Deaths,
                    burden = cf.Burden,
                    burdenUnits = cf.BurdenUnits,
                    maxVitae = maxVitae,
                    luminanceEarned = luminanceEarned >= 0 ? (long?)luminanceEarned : null,
                    luminanceTotal = luminanceTotal >= 0 ? (long?)luminanceTotal : null,
                    currentTitle = currentTitle >= 0 ? (int?)currentTitle : null,
                    attributes = attributes,
                    vitals = vitals,
                    skills = skills,
                    allegiance = allegiance,
                    properties = characterProperties.Count > 0 ? new Dictionary<int, int>(characterProperties) : null,
                    titles = titlesList.Count > 0 ? new List<string>(titlesList) : null
                });
            }
            catch (Exception ex)
            {
                // Any failure in collection or in the send call is only logged. No retry happens
                // here, so data is sent again only on the next call.
                _logger?.Log($"[CharStats] Error collecting stats: {ex.Message}");
            }
        }

        #endregion
    }
}

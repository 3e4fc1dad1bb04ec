/*
 * Copies the game's male and female hair items into the head accessory list so they can be worn as
 * accessories, and adjusts those models when they load. At application start, Harmony postfixes
 * are installed. After the character list loads, or after HSUncensor2's CharacterOverride.Install
 * when that assembly is present, SetupHairAccessories clones hair entries that are not already
 * accessories and records them by new id in the static hairDictionary. On the first initialized
 * level those ids are registered through CharaListInfo.AddCustomID. When CharBody loads an fbx
 * whose id is in hairDictionary, the postfix wraps its children in N_chousei/N_move transforms and
 * retags its hair renderers so they take colors.
 */
using Harmony;
using HSResolveMoreSlotIDPlugin;
using IllusionPlugin;
using Manager;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Xml.Serialization;
using UnityEngine;
using UtilStuff;
using DefaultPluginUtil;

namespace ItemManager
{
    public class HairToAccessoriesPlugin : PluginWithDefaultInfo, IEnhancedPlugin
    {
        /// <summary>
        /// Per-instance flag so UpdateCustomIdDictionary runs only on the first
        /// OnLevelWasInitialized call.
        /// </summary>
        private bool customIdDictionary_Updated;

        /// <summary>
        /// Maps each cloned hair accessory's id to its clone. It is filled by SetupHairAccessories
        /// and Add, and read by the fbx postfix and UpdateCustomIdDictionary. It is static because
        /// the Harmony postfixes are static methods.
        /// </summary>
        private static readonly Dictionary<int, ListTypeFbx> hairDictionary
            = new Dictionary<int, ListTypeFbx>();

        /// <summary>
        /// Keeps repeated LoadListInfoAll calls from cloning the hair lists more than once.
        /// </summary>
        private static bool hairCopiedToAccessories = false;

        /// <summary>
        /// Static initializers run on first use of the class, so the embedded bundle is read once.
        /// </summary>
        private static readonly Shader replacementShader = GetShader();

        /// <summary>
        /// A 1x1 color mask whose single pixel has green 1 and alpha 0.
        /// </summary>
        private static readonly Texture2D replacementTextureMask = GetTexture();

        public override bool IsBeta { get => true; }

        public string Name => "HairToAccessoriesPlugin";

        public string[] Filter => new[]
        {
            "StudioNEO_64", "StudioNEO_32", "HoneySelect_64", "HoneySelect_32",
            "Honey Select Unlimited_64", "Honey Select Unlimited_32"
        };

        public void OnApplicationQuit()
        {
        }

        public void OnFixedUpdate()
        {
        }

        public void OnLateUpdate()
        {
        }

        public void OnLevelWasLoaded(int level)
        {
        }

        public void OnUpdate()
        {
        }

        public void OnLevelWasInitialized(int level)
        {
            // The flag is set before the call, so ids added to hairDictionary after the first
            // initialized level are not registered here.
            if (!customIdDictionary_Updated)
            {
                customIdDictionary_Updated = true;
                UpdateCustomIdDictionary();
            }
        }

        public void OnApplicationStart()
        {
            try
            {
                // A failure is only logged, so the plugin still starts but without the
                // hair/accessory patches.
                DoPatches();
            }
            catch (Exception ex) 
            {
                Util.LogWarning("Failed to perform patches required for hair/accessory management!",
                    ex, false);
            }
        }

        private static void DoPatches()
        {
            var harmony = HarmonyInstance.Create("com.hs.itemmanager.hair");

            // LoadCharaFbxData is non-public, so it is looked up with Instance | NonPublic binding
            // flags.
            harmony.Patch(
                original: typeof(CharBody).GetMethod(
                    "LoadCharaFbxData",
                    BindingFlags.Instance | BindingFlags.NonPublic),
                postfix: new HarmonyMethod(
                    typeof(HairToAccessoriesPlugin).GetMethod(nameof(CharBody_LoadCharaFbxData_Patch))));

            // With HSUncensor2 loaded, setup is hooked to its Install method instead of
            // LoadListInfoAll.
            if (AsmHelper.GetAssemblyByName("HSUncensor2") == null)
            {
                harmony.Patch(
                    original: typeof(CharaListInfo).GetMethod("LoadListInfoAll"),
                    postfix: new HarmonyMethod(
                        typeof(HairToAccessoriesPlugin).GetMethod(nameof(CharaListInfo_LoadListInfoAll_Patch))));
            }
            else
            {
                PerformUncensorPatch(harmony);
            }

            harmony.Patch(
                typeof(NeoDataHandler).GetMethod(
                    "CreateCurrentItemList"),
                postfix: new HarmonyMethod(
                    typeof(StudioItemConversion).GetMethod(nameof(StudioItemConversion.AddMapsAndAccessories))));

            StudioItemConversion.DoPatches();
        }

        /// <summary>
        /// Calls the instance's CreateCardInfo through reflection and writes the result as UTF-8
        /// XML. It uses the first free name in the working directory: if __chara0.xml and
        /// __chara1.xml exist, it writes __chara2.xml.
        /// </summary>
        public static void DumpData(object __instance)
        {
            Util.Log("DumpData");

            var type = __instance.GetType();
            var cardInfoMethod = type.GetMethod("CreateCardInfo");
            var cardInfo = cardInfoMethod.Invoke(__instance, null) as CardInfo;

            var memoryStream = new MemoryStream();
            // Disposing the writer flushes its buffer into memoryStream. MemoryStream.ToArray
            // still works after the stream is closed.
            using (var streamWriter = new StreamWriter(memoryStream, Encoding.UTF8))
            {
                var serializer = new XmlSerializer(typeof(CardInfo));
                serializer.Serialize(streamWriter, cardInfo);
            }

            int x = 0;
            while (File.Exists($"__chara{x}.xml")) x++;

            File.WriteAllBytes($"__chara{x}.xml", memoryStream.ToArray());
            Util.Log("DumpData dumped!");
        }

        private static Shader GetShader()
        {
            Shader result = null;

            using (var shaderStream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("ItemManager.Resources.hsstandard"))
            {
                var bytes = new byte[shaderStream.Length];

                shaderStream.Read(bytes, 0, bytes.Length);

                // The resource bytes are loaded as an asset bundle. Unload(false) releases the
                // bundle but keeps the loaded shader alive.
                var bundle = AssetBundle.LoadFromMemory(bytes);

                result = bundle.LoadAsset<Shader>("HSStandard (Two Colors)");

                bundle.Unload(false);
            }

            return result;
        }

        private static Texture2D GetTexture()
        {
            var texture = new Texture2D(1, 1);

            texture.SetPixel(0, 0, new Color(0, 1, 0, 0.0f));

            texture.Apply();

            return texture;
        }

        /// <summary>
        /// Builds the key used to match hair with accessories: ABPath, "|", then PrefabF, or
        /// PrefabM when PrefabF is "0" or empty. For example, ABPath "a", PrefabF "0" and PrefabM
        /// "m1" give "a|m1".
        /// </summary>
        private static string GetPathId(ListTypeFbx x)
        {
            return $"{x.ABPath}|"
                    + ((x.PrefabF == "0" || string.IsNullOrEmpty(x.PrefabF))
                           ? x.PrefabM
                           : x.PrefabF);
        }

        public static void SetupHairAccessories()
        {
            var headAccessories = Singleton<Character>.Instance.charaListInfo.GetAccessoryFbxList(
                CharaListInfo.TypeAccessoryFbx.ca_f_head,
                false);

            // The id is incremented before use, so the first candidate is 50001.
            int id = 50000;

            var maleHair = Singleton<Character>.Instance.charaListInfo.GetMaleFbxList(
                CharaListInfo.TypeMaleFbx.cm_f_hair,
                true);

            var femaleBackHair = Singleton<Character>.Instance.charaListInfo.GetFemaleFbxList(
                CharaListInfo.TypeFemaleFbx.cf_f_hairB,
                true);

            var femaleFrontHair = Singleton<Character>.Instance.charaListInfo.GetFemaleFbxList(
                CharaListInfo.TypeFemaleFbx.cf_f_hairF,
                true);

            var femaleSideHair = Singleton<Character>.Instance.charaListInfo.GetFemaleFbxList(
                CharaListInfo.TypeFemaleFbx.cf_f_hairS,
                true);

            var combined = new List<ListTypeFbx>();

            combined.AddRange(maleHair.Values);
            combined.AddRange(femaleBackHair.Values);
            // The first value of the front and side hair lists, in their enumeration order, is
            // left out.
            combined.AddRange(femaleFrontHair.Values.Skip(1));
            combined.AddRange(femaleSideHair.Values.Skip(1));

            // Indexes the non-"<" head accessories by path id. GroupBy with First keeps one entry
            // per duplicate key, so ToDictionary cannot throw.
            var accessoryItems = headAccessories.Where(x => !x.Value.Name.StartsWith("<")).Select(x => new KeyValuePair<string, int>(GetPathId(x.Value), x.Key)).GroupBy(x => x.Key).Select(g => g.First()).ToDictionary(keyItem => keyItem.Key, valueItem => valueItem.Value);

            // Same dedup for hair. Male hair is added first, so it wins over female hair that has
            // the same path id.
            var hairItems = combined.Where(x => !x.Name.StartsWith("<")).Select(x => new KeyValuePair<string, ListTypeFbx>(GetPathId(x), x)).GroupBy(x => x.Key).Select(g => g.First()).ToDictionary(keyItem => keyItem.Key, valueItem => valueItem.Value);

            foreach (var item in hairItems)
            {
                if (item.Value.PrefabF == "intentionally empty" ||
                    item.Value.PrefabM == "intentionally empty")
                    continue;

                // Hair already offered as an accessory under the same path id is not copied again.
                if (accessoryItems.ContainsKey(item.Key))
                    continue;

                id++;

                var hair = item.Value;
                var copy = hair.Clone();

                copy.Parent = "AP_Head";
                // The clone uses one prefab for both sexes, chosen by the same rule as GetPathId.
                copy.PrefabM = copy.PrefabF = hair.PrefabF == "0" || string.IsNullOrEmpty(hair.PrefabF)
                                              ? hair.PrefabM
                                              : hair.PrefabF;
                copy.Category = 400;
                copy.Type = 0;
                copy.IsGet = 0;

                // Ids start above 50000 and move past any id that is already in the accessory list
                // or was added earlier, so headAccessories.Add and hairDictionary.Add never meet a duplicate
                // key.
                while (headAccessories.ContainsKey(id) || hairDictionary.ContainsKey(id))
                    id++;

                copy.Id = id;
                headAccessories.Add(id, copy);
                hairDictionary.Add(id, copy);
            }
        }

        /// <summary>
        /// Works like the loop body in SetupHairAccessories but uses category 350. Id is assigned
        /// before the collision loop, so copy.Id can differ from the key it is stored under.
        /// </summary>
        private static void Add(Dictionary<int, ListTypeFbx> accDic, ref int id, ListTypeFbx hair)
        {
            var copy = hair.Clone();

            copy.Id = id;
            copy.Parent = "AP_Head";
            copy.PrefabM = copy.PrefabF = hair.PrefabF == "0" || string.IsNullOrEmpty(hair.PrefabF)
                                          ? hair.PrefabM
                                          : hair.PrefabF;
            copy.Category = 350;
            copy.Type = 0;
            copy.IsGet = 0;

            // Because id is passed by ref, the caller's id moves past the key actually used, ready
            // for the next call.
            while (accDic.ContainsKey(id) || hairDictionary.ContainsKey(id))
                id++;

            accDic.Add(id, copy);
            hairDictionary.Add(id, copy);
        }

        private void UpdateCustomIdDictionary()
        {
            foreach (var hair in hairDictionary.Values)
            {
                // Registers each clone with its stored Category and Id.
                CharaListInfo.AddCustomID(hair.Category, hair.Id, 2);
            }
        }

        /// <summary>
        /// Postfix on CharBody.LoadCharaFbxData. It acts only on a loaded object whose id is one of
        /// the cloned hair ids. It builds __result/N_chousei/N_move and then moves the original
        /// children under N_move.
        /// </summary>
        public static void CharBody_LoadCharaFbxData_Patch(ref GameObject __result, int id)
        {
            if (__result == null || 
                !hairDictionary.ContainsKey(id)) return;

            var chouseiTransform = new GameObject("N_chousei").transform;
            var moveTransform =
                new GameObject("N_move").transform;

            moveTransform.SetParent(chouseiTransform);
            // Each Reset follows SetParent so the new node sits at identity pose relative to its
            // parent.
            Reset(moveTransform);

            chouseiTransform.SetParent(__result.transform);
            Reset(chouseiTransform);

            // Collects the direct children other than the new N_chousei into a list first, because
            // reparenting while enumerating the transform would change the sequence being walked.
            var children = __result.transform.Cast<Transform>()
                .SelectMany(t => t.GetComponents<Transform>()).Where(t => t != chouseiTransform).ToList();

            MakeHairColorable(__result);

            foreach (var t in children) t.SetParent(moveTransform);
        }

        private static void PerformUncensorPatch(HarmonyInstance harmony)
        {
            harmony.Patch(typeof(HSUncensor2.CharacterOverride).GetMethod("Install"), postfix: new HarmonyMethod(
                typeof(HairToAccessoriesPlugin).GetMethod(nameof(SetupHairAccessories))));
        }

        /// <summary>
        /// Retags every renderer tagged ObjHair or ObjHairAcs as ObjColor. ObjHairAcs renderers
        /// also get the replacement shader and mask. Their _Color is copied to _Color_3, and
        /// metallic and smoothness are set to zero.
        /// </summary>
        public static void MakeHairColorable(GameObject __result)
        {
            var parts = __result.GetComponentsInChildren<Renderer>().Where(
                r => r.tag == "ObjHair" || r.tag == "ObjHairAcs").ToList();

            foreach (var r in parts)
            {
                if (r.tag == "ObjHairAcs")
                {
                    // Reading Renderer.material gives this renderer its own material instance, so
                    // the shared material is left unchanged.
                    r.material.shader = replacementShader;
                    r.material.SetTexture("_Colormask", replacementTextureMask);
                    var color = r.material.GetColor("_Color");
                    r.material.SetColor("_Color_3", color);
                    r.material.SetFloat("_Metallic", 0);
                    r.material.SetFloat("_Smoothness", 0);
                }

                r.tag = "ObjColor";
            }
        }

        public static void CharaListInfo_LoadListInfoAll_Patch()
        {
            if (!hairCopiedToAccessories)
            {
                hairCopiedToAccessories = true;
                SetupHairAccessories();
            }
        }

        /// <summary>
        /// Sets local position and rotation to identity and local scale to one.
        /// </summary>
        private static void Reset(Transform t)
        {
            t.localPosition = Vector3.zero;
            t.localRotation = Quaternion.identity;
            t.localScale = Vector3.one;
        }
    }
}

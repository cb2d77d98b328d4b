/*
 * Static, stateless helpers: copying and comparing lists and dictionaries, random picks without
 * repeats, walking Unity GameObject hierarchies, and creating the folders for a
 * backslash-separated file path. Each method stands alone.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.IO;
using System.Text;


namespace ALRALOR
{
    public class Utils
    {
        public static void CopyDictionary<K, V>(Dictionary<K, V> dst, Dictionary<K, V> src)
        {
            // dst is cleared first, so passing the same dictionary as both dst and src leaves it
            // empty.
            dst.Clear();
            foreach (KeyValuePair<K, V> kvp in src)
            {
                dst.Add(kvp.Key, kvp.Value);
            }
        }

        //拷贝 List
        public static void CopyList<T>(List<T> dst, List<T> src)
        {
            dst.Clear();
            foreach (var t in src)
            {
                dst.Add(t);
            }
        }


        /// <summary>
        /// The separator follows every element, including the last. For example, [1, 2] gives
        /// "1|2|", and an empty list gives "".
        /// </summary>
        public static string GetStringList<T>(List<T> list, string split = "|")
        {

            StringBuilder stringBuilder = new StringBuilder(string.Empty);
            foreach (var v in list)
                stringBuilder.Append(v.ToString()).Append(split);

            return stringBuilder.ToString();
        }

        public static void SetAllChildrenLayer(GameObject root, int layer)
        {
            if (null != root)
            {
                // The true argument includes inactive objects, and the result also contains root's
                // own Transform.
                var childrenTranss = root.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < childrenTranss.Length; i++)
                {
                    var transform = childrenTranss[i];
                    transform.gameObject.layer = layer;
                }
            }
        }

        /// <summary>
        /// Depth-first search in child order that returns the first object with a matching name,
        /// checking parent itself first. Children are reached through their Transforms, whether
        /// active or not.
        /// </summary>
        public static GameObject FindHideChildGameObject(GameObject parent, string childName)
        {
            if (parent.name == childName)
            {
                return parent;
            }
            Transform tran = parent.transform;
            if (tran.childCount < 1)
            {
                return null;
            }

            GameObject recurRet = null;
            int childCount = tran.childCount;
            for (int i = 0; i < childCount; ++i)
            {
                GameObject child = tran.GetChild(i).gameObject;
                recurRet = FindHideChildGameObject(child, childName);
                if (recurRet != null)
                {
                    break;
                }
            }

            return recurRet;
        }

        public static void RemoveValue<T>(List<T> list1, List<T> list2)
        {
            if (list1 == null || list2 == null)
            {
                return;
            }
            int count = list2.Count;
            for (int i = 0; i < count; ++i)
            {
                // List.Remove deletes only the first match for each item, so list1 [a, a, b] minus
                // [a] leaves [a, b].
                list1.Remove(list2[i]);
            }
        }

        /// <summary>
        /// Picks from a working copy, removing each pick, so no index repeats and the input list is
        /// unchanged. The count is capped at the list size. Random.Range excludes its integer upper
        /// bound.
        /// </summary>
        public static List<T> GetRandom<T>(List<T> list, int count)
        {
            List<T> referenceCopy = new List<T>();
            if (null != list && list.Count > 0 && count > 0)
            {
                List<T> referenceList = new List<T>(list);
                int loop = count > list.Count ? list.Count : count;
                while (loop > 0)
                {
                    int index = UnityEngine.Random.Range(0, referenceList.Count);
                    referenceCopy.Add(referenceList[index]);
                    referenceList.RemoveAt(index);
                    loop--;
                }
            }

            return referenceCopy;
        }


        public static bool ListEqules<T>(List<T> list1, List<T> list2)
        {
            if (list1 == null && list2 == null)
                return true;

            if (list1 == null || list2 == null)
                return false;

            if (list1.Count != list2.Count)
                return false;

            // Checks only that each list1 item appears somewhere in list2, without counting
            // copies, so [a, a, b] and [a, b, b] compare equal.
            return list1.All(b => list2.Any(a => a.Equals(b)));
        }

        /// <summary>
        /// ret is cleared and refilled with the list1 items not found in list2. Duplicates in list1
        /// are kept, and a null list2 copies all of list1.
        /// </summary>
        public static void Except<T>(List<T> list1, List<T> list2, ref List<T> ret)
        {
            Debugger.AssertColor(ret != null, "red", "ret can not be null !");

            ret.Clear();
            if (null == list1)
            {
                return;
            }

            foreach (var v in list1)
            {
                if (null == list2 || !list2.Contains(v))
                {
                    ret.Add(v);
                }
            }
        }

        /// <summary>
        /// Splits only on backslashes. The file name and the first segment are skipped, and each
        /// deeper level is created in turn. For example, C:\a\b\f.txt creates C:\a and then C:\a\b.
        /// </summary>
        public static void CreateDir(string filefullpath)
        {
            if (File.Exists(filefullpath))
            {
                return;
            }

            int lastSeparator = filefullpath.LastIndexOf('\\');
            if (lastSeparator < 0)
            {
                return;
            }

            string realPath = filefullpath.Substring(0, lastSeparator);
            string[] path = realPath.Split('\\');

            if (path.Length > 1)
            {
                string realPathTemp = path[0];
                for (int i = 1; i < path.Length; i++)
                {
                    realPathTemp = realPathTemp + "\\" + path[i];
                    if (!Directory.Exists(realPathTemp))
                        Directory.CreateDirectory(realPathTemp);
                }
            }
        }
    }
}

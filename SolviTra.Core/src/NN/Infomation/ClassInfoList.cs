/*
 * Keeps the ordered list of classes and turns list positions into the class ids that labels store:
 * position i becomes id i - 1, and a class named "-" becomes -1. Each change rebuilds the static
 * name, id and color lookups through ClassesInfoMapUpdate. Moves and removals then rewrite label
 * ids in the linked ImageInfoList, so each label keeps pointing at the same class. Init links the
 * image list. Until it runs, the null checks skip the image-list steps, and ClassUp and ClassDown
 * return false.
 */
using SolviTra.Core.Image.Helpers;
using SolviTra.Core.Infrastructure.Helpers;
using SolviTra.Core.NN.Structure.VisualTreeStructures;
using SolviTra.Core.VisualTree.Shapes;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Drawing;
using static SolviTra.Core.NN.Structure.VisualTreeStructures.LabelNode;
using Point = System.Drawing.Point;

namespace SolviTra.Core.NN.Infomation
{
    public class ClassInfoList
    {
        public delegate void InitializedEventHandler();
        public event InitializedEventHandler? Initialized;
        public delegate void AddedEventHandler(ClassInfo classInfo);
        public delegate void RemovedEventHandler(ClassInfo classInfo);
        public delegate void UpdatedEventHandler();
        public delegate void ClassUpEventHandler();
        public delegate void ClassDownEventHandler();
        public delegate void ResultUpdatedEventHandler(ClassInfo classInfo);
        public event AddedEventHandler? Added;
        public event RemovedEventHandler? Removed;
        public event UpdatedEventHandler? Updated;
        public event ClassUpEventHandler? ClassUpped;
        public event ClassDownEventHandler? ClassDowned;
        public event ResultUpdatedEventHandler? ResultUpdated;
        public IReadOnlyCollection<ClassInfo> ReadOnlyInfos => ClassInfos.AsReadOnly();
        public int Count => ClassInfos.Count;
        /// <summary>
        /// The list passed to Init is stored as is, so Add and Remove also change the caller's
        /// list.
        /// </summary>
        private List<ClassInfo> ClassInfos { get; set; } = [];
        /// <summary>
        /// These lookups are static, so every instance shares one set and the last
        /// ClassesInfoMapUpdate call wins. ImageInfoList reads i2Color from here when it draws
        /// label images.
        /// </summary>
        public static Dictionary<int, string> i2s { get; private set; } = [];
        public static Dictionary<string, int> s2i { get; private set; } = [];
        public static Dictionary<int, Color> i2Color { get; private set; } = [];
        public static Dictionary<int, string> i2ColorS { get; private set; } = [];
        public static Dictionary<string, string> s2ColorS { get; private set; } = [];
        public static Dictionary<string, Color> s2Color { get; private set; } = [];
        public delegate void ClassNameChangingEventHandler(ClassInfo classInfo, string newClassName);
        public delegate void ClassNameChangedEventHandler(ClassInfo classInfo, string newClassName);
        public event ClassNameChangingEventHandler? ClassNameChanging;
        public event ClassNameChangedEventHandler? ClassNameChanged;


        public delegate void ClassColorChangedEventHandler(ClassInfo classInfo, string newClassColor);
        public event ClassColorChangedEventHandler? ClassColorChanged;
        private ImageInfoList ImageInfoList { get; set; } = null!;


        public void Clear()
        {
            ClassInfos.Clear();
            ImageInfoList?.Clear();
            Initialized?.Invoke();
        }
        /// <summary>
        /// The lookups are rebuilt before Initialized is raised, so handlers can already resolve
        /// ids and colors.
        /// </summary>
        public void Init(ImageInfoList imageInfoList, List<ClassInfo> classInfos)
        {
            ImageInfoList = imageInfoList;
            ClassInfos = classInfos;
            ClassesInfoMapUpdate();
            Initialized?.Invoke();
        }

        //공유된 ClassInfos 갱신할때 
        public bool Add(ClassInfo classInfo)
        {
            // Appending keeps every existing class at its position, so label ids need no rewrite.
            // Init(this) only relinks the image list and recounts, which gives the new id a zero
            // count.
            ClassInfos.Add(classInfo);
            ClassesInfoMapUpdate();
            ImageInfoList?.Init(this);
            Added?.Invoke(classInfo);
            return true;
        }
        public bool Remove(ClassInfo classInfo)
        {
            // Label Class values are ids (position minus one), so the ids above the removed class
            // move down by one in the labels, and its own labels go to "-".
            int removedId = ClassInfos.FindIndex(info => info.Name == classInfo.Name) - 1;
            // List.Remove compares with Equals, which ClassInfo leaves at reference identity, so
            // this instance itself must be in the list, while the id above was found by name.
            ClassInfos.Remove(classInfo);
            ClassesInfoMapUpdate();
            // Example: with ["-", A, B, C], removing B at position 2 gives removedId 1. Labels
            // with id 1 become -1 and C's labels (id 2) become 1.
            ImageInfoList?.ClassRemove(removedId);
            ImageInfoList?.ImageInfoMapUpdate();
            Removed?.Invoke(classInfo);
            return true;
        }
        public bool Update()
        {
            ClassesInfoMapUpdate();
            Updated?.Invoke();
            return true;
        }

        /// <summary>
        /// Classes are matched by Name, not by reference; returns false for the first class, one
        /// right below "-" (which stays at position 0), an unknown name, or when no image list is
        /// set.
        /// </summary>
        public bool ClassUp(ClassInfo classInfo)
        {
            for (int i = 0; i < ClassInfos.Count; i++)
            {
                if (ClassInfos[i].Name == classInfo.Name)
                {
                    if (i == 0 || ClassInfos[i - 1].Name == "-")
                    {
                        return false;
                    }
                    if (ImageInfoList == null) return false;

                    //imageInfolist에서도 클래스 바꿔줌 
                    (ClassInfos[i - 1], ClassInfos[i]) = (ClassInfos[i], ClassInfos[i - 1]);
                    // Example: moving the class at position 3 up exchanges it with position 2, so
                    // ClassSwap(2, 1) exchanges label ids 2 and 1. The lookups are rebuilt first,
                    // because ClassSwap touches only label ids.
                    ClassesInfoMapUpdate();
                    // Label Class values are ids (position minus one), so the classes at positions
                    // i and i - 1 are swapped in the labels as ids i - 1 and i - 2.
                    ImageInfoList.ClassSwap(i - 1, i - 2);
                    // Recounting after the swap makes the per-id label counts follow the moved
                    // classes.
                    ImageInfoList?.ImageInfoMapUpdate();
                    ClassUpped?.Invoke();
                    return true;
                }
            }
            return false;
        }
        public bool ClassDown(ClassInfo classInfo)
        {
            for (int i = 0; i < ClassInfos.Count; i++)
            {
                if (ClassInfos[i].Name == classInfo.Name)
                {
                    // Returns false for the last class, for an unknown name, or when no image list
                    // is linked.
                    if (i == ClassInfos.Count - 1)
                    {
                        return false;
                    }
                    if (ImageInfoList == null) return false;
                    (ClassInfos[i + 1], ClassInfos[i]) = (ClassInfos[i], ClassInfos[i + 1]);
                    ClassesInfoMapUpdate();
                    // Positions i and i + 1 hold ids i - 1 and i. For example, moving the class at
                    // position 1 down exchanges label ids 0 and 1.
                    ImageInfoList.ClassSwap(i - 1, i);
                    ImageInfoList?.ImageInfoMapUpdate();
                    ClassDowned?.Invoke();
                    return true;
                }
            }
            return false;
        }
        public bool ClassNameChange(ClassInfo classInfo, string newName)
        {
            // ClassNameChanging fires while classInfo.Name still holds the old name, so handlers
            // see both names. Labels store ids, so no label needs rewriting.
            ClassNameChanging?.Invoke(classInfo, newName);
            classInfo.Name = newName;
            ClassesInfoMapUpdate();
            ClassNameChanged?.Invoke(classInfo, newName);
            return true;
        }
        public bool ClassColorChange(ClassInfo classInfo, string newColor)
        {
            // The color must be a string ColorTranslator.FromHtml can parse, such as "#FF0000",
            // because ClassesInfoMapUpdate converts it right away and throws otherwise.
            classInfo.Color = newColor;
            ClassesInfoMapUpdate();
            ClassColorChanged?.Invoke(classInfo, newColor);
            return true;
        }
        public bool UpdateResult(int infoIndex, string correct, string incorrect)
        {
            // infoIndex is a list position, not a class id. With ["-", A], index 1 is A, whose id
            // is 0. An index out of range throws ArgumentOutOfRangeException.
            ClassInfos[infoIndex].Correct = correct;
            ClassInfos[infoIndex].Incorrect = incorrect;
            ResultUpdated?.Invoke(ClassInfos[infoIndex]);
            return true;
        }

        public ClassInfo Find(Predicate<ClassInfo> match)
        {
            // List.Find returns null when nothing matches, even though the return type is not
            // nullable.
            return ClassInfos.Find(match);
        }
        /// <summary>
        /// Rebuilds all six static lookups from scratch. Dictionary.Add throws ArgumentException on
        /// a duplicate key, so this throws with the lookups half filled in two cases. One is two
        /// classes sharing a name. The other is a class named "-" anywhere but position 0, which
        /// already takes -1.
        /// </summary>
        public void ClassesInfoMapUpdate()
        {
            i2s.Clear();
            s2i.Clear();
            i2Color.Clear();
            s2Color.Clear();
            i2ColorS.Clear();
            s2ColorS.Clear();
            for (int i = 0; i < ClassInfos.Count; i++)
            {
                // Example: ["-", A, B] gives "-" → -1, A → 0, B → 1.
                int classId = i - 1;
                if (ClassInfos[i].Name == "-")
                {
                    classId = -1;
                }
                i2s.Add(classId, ClassInfos[i].Name);
                s2i.Add(ClassInfos[i].Name, classId);
                i2Color.Add(classId, ColorTranslator.FromHtml(ClassInfos[i].Color));
                i2ColorS.Add(classId, ClassInfos[i].Color);
                s2ColorS.Add(ClassInfos[i].Name, ClassInfos[i].Color);
                s2Color.Add(ClassInfos[i].Name, ColorTranslator.FromHtml(ClassInfos[i].Color));
            }
        }
    }
}

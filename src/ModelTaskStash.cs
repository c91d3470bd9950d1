/*
 * Keeps a model task's inputs (six photo paths, counts, person settings and texts) and lists which
 * of those photos exist on disk for different requests. GenerationImages and GenerationImageLabels
 * produce parallel lists in the order model front, model side, clothing front, clothing back,
 * detail, scene, and in lower-body mode they leave out the model photos. BackClothingImages picks
 * the photos for a back view. BuildPoseImages pairs each existing photo with a numbered label.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AIModelStudioWpf
{
    internal sealed class ModelTaskStash
    {
        public string TaskId = "";
        public string ModelFront = "";
        public string ModelSide = "";
        public string ClothingFront = "";
        public string ClothingBack = "";
        public string Detail = "";
        public string Scene = "";
        public int Count;
        public int BackCount;
        public string Gender = "";
        public string Age = "";
        public string Gender2 = "";
        public string Age2 = "";
        public string Ratio = "";
        public string ClothingText = "";
        public string ExtraText = "";
        public string PhotoStyle = "";
        public bool HasScene;
        public bool HasSecondModel;
        public string OutfitCacheKey = "";
        public List<string> DefaultGenerationImages = new List<string>();
        public List<PoseImageInput> PoseImages = new List<PoseImageInput>();
        public bool UserProvidedOutfitText;
        public bool LowerBodyMode;
        // The labels the clothing photos go out with, as GenerationImageLabels names them.
        public string ClothingFrontLabel = "衣物正面图";
        public string ClothingBackLabel = "衣物背面图";

        /// <summary>
        /// isBack is not read here. A path that is blank, missing on disk or already listed is left
        /// out.
        /// </summary>
        public List<string> GenerationImages(bool isBack)
        {
            List<string> paths = new List<string>();
            if (!LowerBodyMode)
            {
                AddIfExists(paths, ModelFront);
                AddIfExists(paths, ModelSide);
            }
            AddIfExists(paths, ClothingFront);
            AddIfExists(paths, ClothingBack);
            AddIfExists(paths, Detail);
            AddIfExists(paths, Scene);
            return paths;
        }

        /// <summary>
        /// Follows the same order, existence checks and skipping of repeated paths as
        /// GenerationImages, so each label stands at its image's position.
        /// </summary>
        public List<string> GenerationImageLabels(bool isBack)
        {
            List<string> labels = new List<string>();
            List<string> paths = new List<string>();
            if (!LowerBodyMode)
            {
                AddImageLabelIfExists(labels, paths, ModelFront, "模特正面照");
                AddImageLabelIfExists(labels, paths, ModelSide, "模特侧面照");
            }
            AddImageLabelIfExists(labels, paths, ClothingFront, "衣物正面图");
            // The back photo's label depends on isBack, so the same file is described either as
            // the back view or as a back still to be generated.
            AddImageLabelIfExists(labels, paths, ClothingBack, isBack ? "衣物背面图" : "衣物背面待生成");
            AddImageLabelIfExists(labels, paths, Detail, "细节局部图");
            AddImageLabelIfExists(labels, paths, Scene, "场景参考图");
            return labels;
        }

        public List<string> BackClothingImages()
        {
            List<string> paths = new List<string>();
            // A blank back path falls back to the front photo. A back path that is set but missing
            // on disk adds nothing, and the front photo is not used in its place.
            if (!string.IsNullOrWhiteSpace(ClothingBack)) AddIfExists(paths, ClothingBack);
            else AddIfExists(paths, ClothingFront);
            AddIfExists(paths, Detail);
            return paths;
        }

        public List<PoseImageInput> BuildPoseImages()
        {
            List<PoseImageInput> result = new List<PoseImageInput>();
            // Labels keep their fixed numbers 1 to 6 even when photos are skipped, so in
            // lower-body mode the first entry is still labelled as the third.
            if (!LowerBodyMode)
            {
                AddPoseIfExists(result, ModelFront, "第1张模特正面照");
                AddPoseIfExists(result, ModelSide, "第2张模特侧面照");
            }
            AddPoseIfExists(result, ClothingFront, "第3张衣物正面图");
            AddPoseIfExists(result, ClothingBack, "第4张衣物背面图");
            AddPoseIfExists(result, Detail, "第5张细节局部图");
            AddPoseIfExists(result, Scene, "第6张场景参考图");
            return result;
        }

        private static void AddIfExists(List<string> paths, string path)
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path) && !paths.Contains(path)) paths.Add(path);
        }

        private static void AddImageLabelIfExists(List<string> labels, List<string> paths, string path, string label)
        {
            int count = paths.Count;
            AddIfExists(paths, path);
            // Comparing the count before and after tells whether AddIfExists accepted the path.
            if (paths.Count > count) labels.Add(label);
        }

        private static void AddPoseIfExists(List<PoseImageInput> list, string path, string label)
        {
            // Unlike AddIfExists, this does not skip repeats, so two fields naming one file give
            // two pose entries.
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) list.Add(new PoseImageInput { Path = path, Label = label });
        }
    }
}

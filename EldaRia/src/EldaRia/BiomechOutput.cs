/*
 * Holds the result of one biomechanics session: the image, its drawn-shape and parameter state as
 * JSON, an EN1991 and/or uniform result, and the window settings. ToImageJSON and LoadFrom convert
 * to and from a JSON image object with base64 image bytes, and LoadFrom also accepts the older
 * "gui" and "result" keys. Results rebuilt from JSON carry only the totals, with no per-strip
 * formulas. Merge combines two outputs so that newer values win, merging image state and its
 * userParameters key by key.
 */
using Zennorio.Utils;
using EldaRia.EN1991;
using EldaRia.Uniform;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using UnitsNet;

namespace EldaRia
{
    public class BiomechOutput
    {
        /// <summary>
        /// Image and state are required; either result and the window settings may be null.
        /// </summary>
        private BiomechOutput(ImageSource imageSource, JObject imageState, EN1991Result en1991ImageResult, UniformResult uniformImageResult, JObject windowSettings)
        {
            if (imageSource == null) throw new ArgumentNullException(nameof(imageSource));
            if (imageState == null) throw new ArgumentNullException(nameof(imageState));

            ImageSource = imageSource;
            ImageState = imageState;
            EN1991ImageResult = en1991ImageResult;
            UniformImageResult = uniformImageResult;
            WindowSettings = windowSettings;
        }
        /// <summary>
        /// checkWindowSettings lets the dialog path require window settings while recalculation and
        /// loading accept null.
        /// </summary>
        internal static BiomechOutput From(ImageSource imageSource, JObject imageState, EN1991Result en1991ImageResult, UniformResult uniformImageResult, JObject windowSettings, bool checkWindowSettings)
        {
            if (checkWindowSettings && windowSettings == null) throw new ArgumentNullException(nameof(windowSettings));

            var result = new BiomechOutput(imageSource, imageState, en1991ImageResult, uniformImageResult, windowSettings);
            return result;
        }

        public ImageSource ImageSource { get; }
        public JObject ImageState { get; }
        public string GetImageStateJson(bool indent)
        {
            return JsonHelper.WriteJsonString(ImageState, indent);
        }
        public EN1991Result EN1991ImageResult { get; }
        public UniformResult UniformImageResult { get; }
        public JObject WindowSettings { get; }


        /// <summary>
        /// Prefers the in-memory bytes and falls back to toBytes on FilePath; it throws if both
        /// give nothing. "en1991Result" is always written, as JSON null when absent, while
        /// "uniformResult" is added only when present.
        /// </summary>
        public JObject ToImageJSON(Func<string, byte[]> toBytes)
        {
            if (toBytes == null) throw new ArgumentNullException(nameof(toBytes));

            byte[] imageBytes = this.ImageSource.Bytes;
            if (imageBytes == null || imageBytes.Length == 0)
            {
                imageBytes = toBytes(this.ImageSource.FilePath);
            }

            if (imageBytes == null || imageBytes.Length == 0)
            {
                throw new ArgumentException("Unable to convert image to bytes!");
            }

            var base64 = Convert.ToBase64String(imageBytes);

            var result = new JObject(
                new JProperty("imageFileName", this.ImageSource.FileName),
                new JProperty("imageBase64", base64),
                new JProperty("guiParameters", this.ImageState),
                new JProperty("en1991Result", ToJSON(this.EN1991ImageResult)));

            if (this.UniformImageResult != null)
            {
                result.Add(new JProperty("uniformResult", ToJSON(this.UniformImageResult)));
            }

            return result;
        }

        public static BiomechOutput LoadFrom(JObject imageObj, JObject windowSettings)
        {
            if (imageObj == null) throw new ArgumentNullException(nameof(imageObj));

            // Falls back to the older "gui" key; if both are missing the state is null and the
            // constructor throws.
            var imageState = (JObject)imageObj["guiParameters"] ?? (JObject)imageObj["gui"];
            // An explicit JSON null is treated as absent so the fallback key "result" is still
            // tried; casting a null JValue straight to JObject would throw InvalidCastException.
            var en1991ImageResult = ((imageObj["en1991Result"]?.Type == JTokenType.Null) ? null : (JObject)imageObj["en1991Result"]) ?? ((imageObj["result"]?.Type == JTokenType.Null) ? null : (JObject)imageObj["result"]);
            var uniformImageResult = (JObject)imageObj["uniformResult"];

            var en1991ModelResult = LoadEN1991ModelResultFrom(en1991ImageResult);
            var uniformModelResult = LoadUniformModelResultFrom(uniformImageResult);

            // A missing file name defaults to "image.jpg", but "imageBase64" is required:
            // Convert.FromBase64String throws on null.
            var imageFileName = (string)imageObj["imageFileName"] ?? "image.jpg";
            var imageBytes = Convert.FromBase64String((string)imageObj["imageBase64"]);
            var result = From(ImageSource.FromBytes(imageFileName, imageBytes), imageState, en1991ModelResult, uniformModelResult, windowSettings, checkWindowSettings: false);

            return result;
        }

        /// <summary>
        /// Field names and units must match LoadEN1991ModelResultFrom so that results round-trip.
        /// </summary>
        private static JObject ToJSON(EN1991Result modelResult)
        {
            if (modelResult == null) return null;

            return new JObject(
                JsonHelper.JProperty("crownArea_m2", modelResult.TotalCrownArea.SquareMeters),
                JsonHelper.JProperty("trunkArea_m2", modelResult.TotalTrunkArea.SquareMeters),
                JsonHelper.JProperty("torque_Nm", modelResult.TotalTorque.NewtonMeters));
        }

        private static JObject ToJSON(UniformResult modelResult)
        {
            if (modelResult == null) return null;

            return new JObject(
                JsonHelper.JProperty("crownArea_m2", modelResult.TotalCrownArea.SquareMeters),
                JsonHelper.JProperty("crownCenterHeight_m", modelResult.CrownCenterHeight.Meters));
        }

        /// <summary>
        /// Rebuilt with an empty strip list, so only the three totals survive a save and load.
        /// </summary>
        private static EN1991Result LoadEN1991ModelResultFrom(JObject obj)
        {
            if (obj == null) return null;

            var crownArea = Area.FromSquareMeters(JsonHelper.ToDouble(obj, "crownArea_m2"));
            var trunkArea = Area.FromSquareMeters(JsonHelper.ToDouble(obj, "trunkArea_m2"));
            var torque = Torque.FromNewtonMeters(JsonHelper.ToDouble(obj, "torque_Nm"));

            var result = new EN1991Result(Array.Empty<(Strip, HtmlFormulaBuilder)>(), crownArea, trunkArea, torque);
            return result;
        }

        private static UniformResult LoadUniformModelResultFrom(JObject obj)
        {
            if (obj == null) return null;

            var crownArea = Area.FromSquareMeters(JsonHelper.ToDouble(obj, "crownArea_m2"));
            var crownCenterHeight = Length.FromMeters(JsonHelper.ToDouble(obj, "crownCenterHeight_m"));

            var result = new UniformResult(crownArea, crownCenterHeight, formulas: null);
            return result;
        }

        /// <summary>
        /// Hands the userParameters object found in ImageState to SaveDensity; without state or
        /// user parameters it does nothing.
        /// </summary>
        public void SetDensity(Density? treeDensity, bool isExternalTreeDensity)
        {
            if (this.ImageState == null) return;

            var userParameters = BiomechControl.LoadUserParametersJObject(this.ImageState);
            if (userParameters == null) return;

            EN1991ParametersControl.SaveDensity(userParameters, treeDensity, isExternalTreeDensity);
        }

        /// <summary>
        /// Null when there is no state or no user parameters; otherwise whatever the parameters
        /// hold.
        /// </summary>
        public Speed? GetUniformMaximalWind()
        {
            if (this.ImageState == null) return null;

            var userParameters = BiomechControl.LoadUserParametersJObject(this.ImageState);
            if (userParameters == null) return null;

            var result = UniformParametersControl.LoadMaximalWind(userParameters);
            return result;
        }

        /// <summary>
        /// Top-level state keys merge first, then userParameters merges one level deeper so that
        /// old parameters missing from the new side survive. Example: old
        /// {"a":1,"userParameters":{"x":1,"y":2}} and new {"userParameters":{"y":3}} give
        /// {"a":1,"userParameters":{"x":1,"y":3}}. When only one side has state, that same JObject
        /// is returned and receives the assignment. If both outputs are null, the constructor
        /// throws.
        /// </summary>
        public static BiomechOutput Merge(BiomechOutput oldOutput, BiomechOutput newOutput, bool deleteEN1991Result = false, bool deleteUniformResult = false)
        {
            var imageState = Merge(oldOutput?.ImageState, newOutput?.ImageState);
            var userParameters = Merge((JObject)oldOutput?.ImageState?["userParameters"], (JObject)newOutput?.ImageState?["userParameters"]);
            if (userParameters != null)
            {
                imageState["userParameters"] = userParameters;
            }

            var imageSource = newOutput?.ImageSource ?? oldOutput?.ImageSource;
            var en1991ImageResult = !deleteEN1991Result ? (newOutput?.EN1991ImageResult ?? oldOutput?.EN1991ImageResult) : null;
            var uniformImageResult = !deleteUniformResult ? (newOutput?.UniformImageResult ?? oldOutput?.UniformImageResult) : null;
            var windowSettings = newOutput?.WindowSettings ?? oldOutput?.WindowSettings;

            var result = new BiomechOutput(imageSource, imageState, en1991ImageResult, uniformImageResult, windowSettings);
            return result;
        }

        /// <summary>
        /// Shallow merge: keys from newObj overwrite keys from oldObj, and nested objects are not
        /// merged here.
        /// </summary>
        private static JObject Merge(JObject oldObj, JObject newObj)
        {
            if (newObj == null && oldObj == null)
            {
                return null;
            }
            else if (newObj != null && oldObj == null)
            {
                return newObj;
            }
            else if (newObj == null && oldObj != null)
            {
                return oldObj;
            }
            else
            {
                // any other case:
                // neither is null
                var result = new JObject();
                foreach (var item in oldObj) result[item.Key] = item.Value;
                foreach (var item in newObj) result[item.Key] = item.Value;

                return result;
            }
        }

        /// <summary>
        /// Checks the "drawnImage" entry of ImageState; see DrawnImage.AreAllShapesValid.
        /// </summary>
        public bool AreAllShapesValid()
        {
            var result = DrawnImage.AreAllShapesValid(this);
            return result;
        }
    }
}

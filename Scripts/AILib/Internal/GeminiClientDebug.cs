/*
 * Gemini-labelled wrappers over ImageModelDebug: the prompt and input images are passed to
 * SaveInputs under the provider name "Gemini", and an output image is passed to SaveOutput.
 */
using System.Collections.Generic;
using PelnoRo;


namespace AILib.Internal
{
    public static class GeminiClientDebug
    {
        private const string Provider = "Gemini";
        public static void SaveInputImagesToDebug(string prompt, List<ImageWithPrompt> imagesWithPrompts, string filename, int maxInputDimension, int jpegQuality, string category = null)
        {
            ImageModelDebug.SaveInputs(Provider, prompt, imagesWithPrompts, filename, maxInputDimension, jpegQuality, category);
        }

        public static void SaveOutputImageToDebug(ImageData image, string rootFolder, string foldername, string filename)
        {
            ImageModelDebug.SaveOutput(image);
        }
    }
}

/*
 * Caches a pair of images together with rotated copies keyed by quarter turns, so each rotation of
 * the pair is computed once and reused. The constructor seeds key 0 with the unrotated originals.
 */
using System.Collections.Generic;
using InterpreterLibrary.Processing;
using OpenCvSharp;

namespace InterpreterLibrary.Models
{
    public class ImagePairPermutations
    {
        private readonly Mat _image1, _image2;
        public readonly (Mat image1, Mat image2) Original;

        private readonly Dictionary<int, (Mat image1, Mat image2)> _dictionary =
            new Dictionary<int, (Mat image1, Mat image2)>();

        public ImagePairPermutations(Mat image1, Mat image2)
        {
            _image1 = image1;
            _image2 = image2;
            Original = (image1, image2);
            _dictionary.Add(0, Original);
        }

        internal (Mat image1, Mat image2) Get(int rotations)
        {
            // C# remainder keeps the sign, so 5 maps to 1 but -1 stays -1 and gets its own entry,
            // which Rotate renders as three clockwise turns.
            var r = rotations % 4;
            if (!_dictionary.ContainsKey(r))
                _dictionary.Add(r, (_image1.Rotate(r), _image2.Rotate(r)));
            return _dictionary[r];
        }
    }
}

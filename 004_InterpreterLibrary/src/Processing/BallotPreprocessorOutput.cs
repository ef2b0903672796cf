/*
 * Holds what the preprocessor found: the matched template, the aligned front and back images, the
 * page order, the rotations and the point transforms. Setters are internal, so only this library
 * fills it in, and the ballot type is derived from the template on each read.
 */
using System;
using BallotTemplates;
using CrossCutting;
using InterpreterLibrary.Interpreters;
using InterpreterLibrary.Models;
using InterpreterLibrary.Models.Transform;
using OpenCvSharp;
using Tesseract;

namespace InterpreterLibrary.Processing
{
    public class BallotPreprocessorOutput : IDisposable
    {
        public Mat FrontImage { get; internal set; }

        public Mat BackImage { get; internal set; }

        public BallotTemplate Template { get; internal set; }

        /// <summary>
        /// Parses TypeId as an integer and casts it to BallotType; with no template the type is
        /// Ukjent, and a non-numeric TypeId throws.
        /// </summary>
        public BallotType Type { get => Template == null ? BallotType.Ukjent : (BallotType)Int32.Parse(Template.TypeId); }
        
        public float TypeConfidence { get; internal set; }


        /// <summary>
        /// Reports no dirt lines until the preprocessor installs its own check. HasDirtLines calls
        /// the function on every read without caching the answer.
        /// </summary>
        private Func<bool> _dirtLineChecker = () => false;
        internal Func<bool> GetDirtLineChecker() {
            return _dirtLineChecker;
        }
        internal void SetDirtLineChecker(Func<bool> function) {
            _dirtLineChecker = function;
        }
        
        public bool HasDirtLines {
            get {
                return _dirtLineChecker();
            }
        }
        
        public IPointTransformer FrontTransform { get; internal set; }

        public IPointTransformer BackTransform { get; internal set; }

        public bool IsReverseOrder { get; internal set; }

        public int FrontRotationDegrees { get; internal set; }

        public int BackRotationDegrees { get; internal set; }

        /// <summary>
        /// Releases only the two images; templates and transforms are left alone.
        /// </summary>
        public void Dispose()
        {
            FrontImage?.Dispose();
            BackImage?.Dispose();
        }
    }
}

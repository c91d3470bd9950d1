/*
 * Holds one draft task's inputs and options as public mutable fields with no behavior of its own,
 * so any code holding a reference can change them.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using Microsoft.Win32;

namespace AIModelStudioWpf
{
    internal sealed class DraftTask
    {
        public string Title;
        public string ModelFront;
        public string ModelSide;
        public string ClothingFront;
        public string ClothingBack;
        public string Detail;
        /// <summary>
        /// The only field initialized here, so it starts as an empty list while every string field
        /// starts null.
        /// </summary>
        public List<string> Details = new List<string>();
        public string Scene;
        public string Gender;
        public string Age;
        public string Sku;
        public string Gender2;
        public string Age2;
        public int Count;
        public int BackCount;
        public string Ratio;
        public string ApiName;
        public string Style;
        public string ClothingText;
        public string ExtraText;
        public bool WhiteFront;
        public bool WhiteBack;
        public string DetailOptions;
        /// <summary>
        /// Not set by the class; stays DateTime.MinValue until a caller assigns it.
        /// </summary>
        public DateTime CreatedAt;
    }
}

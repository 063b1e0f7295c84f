/*
 * Holds guide content: a chapter pairs a title with its text lines, and a screen is one laid-out
 * page with its chapter position.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using GTA;
using GTA.Native;

namespace GTA4Overhaul
{
    sealed class TutChapter { public string Title; public string[] Text; public TutChapter(string t, string[] x) { Title = t; Text = x; } }

    // One page of the guide as shown on screen.
    sealed class TutScreen
    {
        public int Chapter;
        public string Title;
        public int PageInChapter;
        public int PagesInChapter;
        public List<string> Lines = new List<string>();
    }
}

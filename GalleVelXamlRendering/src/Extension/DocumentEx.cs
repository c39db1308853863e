/*
 * Holds the per-document state built up while a report renders: a random identifier, one fixed
 * page size, and keyed collections for pages, resources, image maps, bookmarks, drillthroughs,
 * sorts, toggles, canvas items and text boxes. Adapters reach these collections through the
 * writer's Document and add entries as they draw; for example, sub-reports add bookmark and canvas
 * entries. Width and height are set only in the constructor, so every page size reported by
 * GetPageSizesArray is identical.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace GalleVel.XamlRendering.Extension
{
    class DocumentEx
    {
        DocumentInfoEx _documentInfo;
        /// <summary>
        /// A new GUID per instance, so two documents rendered from the same report still get
        /// distinct identifiers.
        /// </summary>
        string _documentId = Guid.NewGuid().ToString();

        Dictionary<string, string> _textBoxList = new Dictionary<string, string>();
        Dictionary<int, PageInfoEx> _pages = new Dictionary<int, PageInfoEx>();
        Dictionary<string, ResourceEx> _resources = new Dictionary<string, ResourceEx>();
        Dictionary<string, string> _imageMaps = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by document map label; SubReportAdapter stores three strings per entry, the last
        /// being the page number.
        /// </summary>
        Dictionary<string, string[]> _bookmarks = new Dictionary<string, string[]>();
        Dictionary<string, string> _drillthrus = new Dictionary<string, string>();
        Dictionary<string, string> _sorts = new Dictionary<string, string>();
        Dictionary<string, string> _toggles = new Dictionary<string, string>();
        Dictionary<string, string> _canvasItems = new Dictionary<string, string>();

        internal DocumentEx(string documentTitle, float pageWidth, float pageHeight)
        {
            // The info object keeps a back reference to this document.
            _documentInfo = new DocumentInfoEx { Title = documentTitle, ParentDocument = this };
            this.PageWidth = pageWidth;
            this.PageHeight = pageHeight;
        }

        /// <summary>
        /// Устанавливает и возвращает массив размеров страниц
        /// </summary>
        internal SizeF[] GetPageSizesArray()
        {
            // One entry per stored page. With 3 pages and a size of 210 by 297 the result is three
            // identical sizes; an empty Pages dictionary gives an empty array.
            SizeF[] result = new SizeF[Pages.Count];
            for (int i = 0; i < result.Length; i++)
            {
                result[i].Width = this.PageWidth;
                result[i].Height = this.PageHeight;
            }
            return result;
        }

        internal string DocumentId => _documentId;

        internal Dictionary<string, string> Sorts => _sorts;

        internal Dictionary<string, string> Toggles => _toggles;

        internal Dictionary<string, string> CanvasItems => _canvasItems;

        internal Dictionary<string, string> Drillthrus => _drillthrus;

        internal DocumentInfoEx DocumentInfo => _documentInfo;

        internal Dictionary<string, string> TextBoxList => _textBoxList;

        internal float PageHeight { get; private set; }

        internal Dictionary<int, PageInfoEx> Pages => _pages;

        internal float PageWidth { get; private set; }

        internal Dictionary<string, ResourceEx> Resources => _resources;

        internal Dictionary<string, string> ImageMaps => _imageMaps;

        internal Dictionary<string, string[]> Bookmarks => _bookmarks;
    }
}

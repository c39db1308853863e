/*
 * Writes a tablix (table, matrix or list) as a XAML Grid: the corner, the column and row headers
 * from the column and row hierarchies, and the body cells, each through the writer with its grid
 * row, column and spans. A dynamic member is written once for each of its instances, a static one
 * once. The rows that do not fit the page are written by the next call of RenderPage, under the
 * column headers again.
 */
using System.Collections.Generic;
using System.Linq;
using GalleVel.XamlRendering.Adapters;
using Microsoft.ReportingServices.OnDemandReportRendering;

namespace GalleVel.XamlRendering
{
    internal class TablixRenderer
    {
        /// <summary>
        /// One expanded row or column: the members from the top of the hierarchy down to its leaf,
        /// each with the instance it stands for, and the body row or column of that leaf.
        /// </summary>
        class Entry
        {
            /// <summary>
            /// Runs from the outermost member down to the leaf. The int is the instance index
            /// within a dynamic member, and 0 for a static one.
            /// </summary>
            internal List<KeyValuePair<TablixMember, int>> Path;
            /// <summary>
            /// Index into the body's RowCollection or ColumnCollection. All instances of one
            /// dynamic member share the same leaf index.
            /// </summary>
            internal int Leaf;
        }

        Tablix tablix;
        List<Entry> rows;
        List<Entry> columns;
        /// <summary>
        /// Number of header columns on the left and of header rows on top, both from HeaderLevels.
        /// </summary>
        int rowHeaderLevels;
        int columnHeaderLevels;
        /// <summary>
        /// Cleared by Expand when any dynamic member has no instances; RenderPage then writes only
        /// the no-rows message.
        /// </summary>
        bool hasData = true;
        bool started;
        /// <summary>
        /// Index into rows of the first row the next RenderPage writes; each call moves it past the
        /// rows it placed.
        /// </summary>
        int nextRow;

        internal TablixRenderer(Tablix tablix)
        {
            this.tablix = tablix;
            int leaf = 0;
            // The leaf counter restarts at 0 for each hierarchy, because rows and columns index
            // separate body collections.
            rows = Expand(tablix.RowHierarchy.MemberCollection, new List<KeyValuePair<TablixMember, int>>(), ref leaf);
            leaf = 0;
            columns = Expand(tablix.ColumnHierarchy.MemberCollection, new List<KeyValuePair<TablixMember, int>>(), ref leaf);
            rowHeaderLevels = HeaderLevels(tablix.RowHierarchy.MemberCollection);
            columnHeaderLevels = HeaderLevels(tablix.ColumnHierarchy.MemberCollection);
        }

        internal bool CanNext
        {
            // True before the first call even when there are no rows, so at least one page is
            // written. After that, true while rows remain.
            get { return !started || nextRow < rows.Count; }
        }

        internal void RenderPage(XamlWriter writer, Context context)
        {
            started = true;
            writer.WriteStartElement("Grid");
            // The "i" prefix keeps the name from starting with a digit, which a GUID's hex string
            // may do and XAML names don't allow.
            writer.WriteAttributeString("x:Name", "i" + System.Guid.NewGuid().ToString("N"));
            if (context.CellInfo.UsePadding)
                context.CellInfo.WriteCanvasAttributes(writer);
            else
                context.CellInfo.WriteGridAttributes(writer, tablix.ZIndex);
            if (!string.IsNullOrEmpty(tablix.Name))
                writer.WriteAttributeString("Tag", tablix.Name);

            if (!hasData)
            {
                writer.WriteNoRowsMessage(tablix.NoRowsMessage == null ? null : tablix.NoRowsMessage.Value);
                writer.WriteEndElement();
                // Marks every row as written, so CanNext turns false after this page.
                nextRow = rows.Count;
                return;
            }

            // The rows that fit the page, and at least one.
            double headerHeight = Enumerable.Range(0, columnHeaderLevels).Sum(level => HeaderSize(tablix.ColumnHierarchy.MemberCollection, level));
            // The column headers repeat on each page, so their height is taken off the free height
            // first.
            double free = context.PageInfo.FreeHeight.ToMillimeters() - headerHeight;
            int firstRow = nextRow;
            double used = 0;
            while (nextRow < rows.Count)
            {
                double height = Millimeters(tablix.Body.RowCollection[rows[nextRow].Leaf].Height);
                // The first row of a page is always taken, even if it overflows, so each call
                // makes progress; with page breaks off, all remaining rows go on this page.
                // Example: with 50 mm free and rows of 20 mm, two rows are taken, since a third
                // would make 60 > 50.
                if (nextRow > firstRow && context.PageInfo.AllowBreakPage && used + height > free)
                    break;
                used += height;
                nextRow++;
            }
            List<Entry> pageRows = rows.GetRange(firstRow, nextRow - firstRow);

            WriteDefinitions(writer, pageRows);
            WriteCorner(writer, context);
            WriteHeaders(writer, context, columns, columnHeaderLevels, rowHeaderLevels, true, pageRows);
            WriteHeaders(writer, context, pageRows, rowHeaderLevels, columnHeaderLevels, false, pageRows);

            for (int r = 0; r < pageRows.Count; r++)
            {
                for (int c = 0; c < columns.Count; c++)
                {
                    TablixCell cell = tablix.Body.RowCollection[pageRows[r].Leaf][columns[c].Leaf];
                    if (cell == null || cell.CellContents == null || cell.CellContents.ReportItem == null)
                        continue;
                    // Positions the row hierarchy and then the column hierarchy on this cell's
                    // instances before its item is written.
                    MoveTo(pageRows[r]);
                    MoveTo(columns[c]);
                    // Body cells sit after the header rows and columns. A row span is cut to the
                    // rows left on this page, so a span of 3 starting on the page's second-to-last
                    // row becomes 2.
                    WriteCell(writer, context, cell.CellContents, columnHeaderLevels + r, rowHeaderLevels + c,
                        System.Math.Min(cell.CellContents.RowSpan, pageRows.Count - r), cell.CellContents.ColSpan);
                }
            }
            writer.WriteEndElement();

            // Example: 100 mm free, 10 mm of headers and 40 mm of rows leave 50 mm. An overflowing
            // first row leaves 0, not a negative height.
            context.PageInfo.FreeHeight = ReportSize.FromMillimeters(System.Math.Max(0, free - used));
        }

        private List<Entry> Expand(List<TablixMember> members, List<KeyValuePair<TablixMember, int>> path, ref int leaf)
        {
            List<Entry> result = new List<Entry>();
            foreach (TablixMember member in members)
            {
                int firstLeaf = leaf;
                TablixDynamicMemberInstance instance = member.Instance as TablixDynamicMemberInstance;
                int count = 0;
                if (instance != null)
                {
                    // Counting walks the instances to the end; MoveTo later resets and repositions
                    // them for each cell.
                    instance.ResetContext();
                    while (instance.MoveNext())
                        count++;
                    if (count == 0)
                        hasData = false;
                }
                int lastLeaf = leaf;
                // A static member runs once, as instance 0; a dynamic member with no instances
                // adds no entries.
                for (int i = 0; i < (instance == null ? 1 : count); i++)
                {
                    // Each instance restarts at the member's first leaf, because all instances
                    // reuse the same body rows or columns. Example: a static leaf A followed by a
                    // dynamic leaf B with 3 instances gives entries with leaves 0, 1, 1, 1.
                    leaf = firstLeaf;
                    List<KeyValuePair<TablixMember, int>> memberPath = new List<KeyValuePair<TablixMember, int>>(path) { new KeyValuePair<TablixMember, int>(member, i) };
                    if (member.Children.Count == 0)
                        result.Add(new Entry { Path = memberPath, Leaf = leaf++ });
                    else
                        result.AddRange(Expand(member.Children, memberPath, ref leaf));
                    lastLeaf = leaf;
                }
                // Skipping the leaves of an empty dynamic member keeps the leaf numbers of later
                // siblings in step with the body.
                leaf = instance == null || count > 0 ? lastLeaf : firstLeaf + LeafCount(member);
            }
            return result;
        }

        private static int LeafCount(TablixMember member)
        {
            // Number of body rows or columns under a member: 1 for a leaf, else the sum over its
            // children.
            return member.Children.Count == 0 ? 1 : member.Children.Sum(child => LeafCount(child));
        }

        private static int HeaderLevels(List<TablixMember> members)
        {
            // Takes the most headers found along any path, and a member without a header adds no
            // level. Example: a group with a header over a detail member with a header gives 2.
            return members.Count == 0 ? 0 : members.Max(member => (member.TablixHeader != null ? 1 : 0) + HeaderLevels(member.Children));
        }

        private static double HeaderSize(List<TablixMember> members, int level)
        {
            // Returns the size of the first header found at that level, going down only through
            // members that have headers; 0 when none is found.
            foreach (TablixMember member in members)
            {
                if (member.TablixHeader == null)
                    continue;
                if (level == 0)
                    return Millimeters(member.TablixHeader.Size);
                double size = HeaderSize(member.Children, level - 1);
                if (size > 0)
                    return size;
            }
            return 0;
        }

        /// <summary>
        /// Sets each dynamic member on the path to the instance the entry stands for.
        /// </summary>
        private static void MoveTo(Entry entry)
        {
            foreach (KeyValuePair<TablixMember, int> step in entry.Path)
            {
                TablixDynamicMemberInstance instance = step.Key.Instance as TablixDynamicMemberInstance;
                if (instance == null)
                    continue;
                instance.ResetContext();
                // MoveNext is called step.Value + 1 times, so index 0 takes one call to reach the
                // first instance. Members are positioned from the top of the path down.
                for (int i = 0; i <= step.Value; i++)
                    instance.MoveNext();
            }
        }

        private void WriteDefinitions(XamlWriter writer, List<Entry> pageRows)
        {
            writer.WriteStartElement("Grid.ColumnDefinitions");
            // Header columns come first, then one column for each expanded column entry, matching
            // the offsets given to WriteCell.
            for (int level = 0; level < rowHeaderLevels; level++)
                WriteDefinition(writer, "ColumnDefinition", "Width", HeaderSize(tablix.RowHierarchy.MemberCollection, level));
            foreach (Entry column in columns)
                WriteDefinition(writer, "ColumnDefinition", "Width", Millimeters(tablix.Body.ColumnCollection[column.Leaf].Width));
            writer.WriteEndElement();

            writer.WriteStartElement("Grid.RowDefinitions");
            for (int level = 0; level < columnHeaderLevels; level++)
                WriteDefinition(writer, "RowDefinition", "Height", HeaderSize(tablix.ColumnHierarchy.MemberCollection, level));
            // Body rows get the report height as a MinHeight with Height Auto, so they can grow
            // with their content; header rows get a fixed Height.
            foreach (Entry row in pageRows)
                WriteDefinition(writer, "RowDefinition", "MinHeight", Millimeters(tablix.Body.RowCollection[row.Leaf].Height));
            writer.WriteEndElement();
        }

        private static void WriteDefinition(XamlWriter writer, string name, string size, double millimeters)
        {
            writer.WriteStartElement(name);
            writer.WriteAttributeSize(size, ReportSize.FromMillimeters(millimeters));
            if (size == "MinHeight")
                writer.WriteAttributeString("Height", "Auto");
            writer.WriteEndElement();
        }

        private void WriteCorner(XamlWriter writer, Context context)
        {
            // A corner is written only where there are both row and column header levels, and its
            // cells are kept within that area.
            if (tablix.Corner == null || rowHeaderLevels == 0 || columnHeaderLevels == 0)
                return;
            for (int r = 0; r < tablix.Corner.RowCollection.Count && r < columnHeaderLevels; r++)
                for (int c = 0; c < tablix.Corner.RowCollection[r].Count && c < rowHeaderLevels; c++)
                {
                    TablixCornerCell cell = tablix.Corner.RowCollection[r][c];
                    if (cell != null && cell.CellContents != null && cell.CellContents.ReportItem != null)
                        WriteCell(writer, context, cell.CellContents, r, c, cell.CellContents.RowSpan, cell.CellContents.ColSpan);
                }
        }

        /// <summary>
        /// The header of each member instance, over the entries that share it.
        /// </summary>
        private void WriteHeaders(XamlWriter writer, Context context, List<Entry> entries, int levels, int offset, bool isColumn, List<Entry> pageRows)
        {
            for (int e = 0; e < entries.Count; e++)
            {
                int level = 0;
                // level counts only members that have a header, so it gives the header's grid row
                // or column rather than the path depth.
                for (int d = 0; d < entries[e].Path.Count; d++)
                {
                    TablixHeader header = entries[e].Path[d].Key.TablixHeader;
                    if (header == null)
                        continue;
                    // A header is written once, at the first of the consecutive entries that share
                    // the same members and instances down to this depth, and span counts them.
                    // Example: paths (G,0)(D,0), (G,0)(D,1), (G,1)(D,0) give G headers spanning 2
                    // and 1.
                    if (e == 0 || !SamePrefix(entries[e - 1], entries[e], d))
                    {
                        int span = 1;
                        while (e + span < entries.Count && SamePrefix(entries[e + span - 1], entries[e + span], d))
                            span++;
                        if (header.CellContents != null && header.CellContents.ReportItem != null)
                        {
                            // The header is evaluated with the hierarchy positioned on the first
                            // entry of its span.
                            MoveTo(entries[e]);
                            if (isColumn)
                                WriteCell(writer, context, header.CellContents, level, offset + e, 1, span);
                            else
                                WriteCell(writer, context, header.CellContents, offset + e, level, span, 1);
                        }
                    }
                    level++;
                }
            }
        }

        private static bool SamePrefix(Entry a, Entry b, int depth)
        {
            // Compares member and instance index at every depth up to and including depth; a path
            // too short never matches.
            for (int d = 0; d <= depth; d++)
                if (a.Path.Count <= d || b.Path.Count <= d || a.Path[d].Key != b.Path[d].Key || a.Path[d].Value != b.Path[d].Value)
                    return false;
            return true;
        }

        private static void WriteCell(XamlWriter writer, Context context, CellContents contents, int row, int column, int rowSpan, int columnSpan)
        {
            // Each cell gets its own context, carrying its grid row, column and spans, built on
            // the tablix's context.
            Context cellContext = new Context(context, new CellInfo(row, column, rowSpan, columnSpan));
            writer.WriteReportItem(cellContext, contents.ReportItem);
        }

        private static double Millimeters(ReportSize size)
        {
            // A missing size counts as 0 mm.
            return size == null ? 0 : size.ToMillimeters();
        }
    }
}

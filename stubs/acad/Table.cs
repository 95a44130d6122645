// Stand-in for the CAD host's table entity (Autodesk.AutoCAD.DatabaseServices.Table), written from
// what the project's files call; not the maker's code. A grid of text cells whose first row is at
// Position and whose rows go down; its extents are the grid's outline.
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum CellAlignment { TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6, BottomLeft = 7, BottomCenter = 8, BottomRight = 9 }

    public partial class TableCellData
    {
        public string TextString { get; set; } = "";
        public CellAlignment Alignment { get; set; } = CellAlignment.TopLeft;
        public double TextHeight { get; set; } = 2.5;
    }

    public partial class Table : Entity
    {
        public Point3d Position { get; set; }
        public List<double> RowHeights { get; set; } = new List<double>();
        public List<double> ColumnWidths { get; set; } = new List<double>();
        /// <summary>The cells row by row.</summary>
        public List<TableCellData> CellData { get; set; } = new List<TableCellData>();

        [JsonIgnore] public int NumRows => RowHeights.Count;
        [JsonIgnore] public int NumColumns => ColumnWidths.Count;
        [JsonIgnore] public List<Column> Columns => Enumerable.Range(0, NumColumns).Select(c => new Column(this, c)).ToList();
        [JsonIgnore] public CellRange Cells => new CellRange(this);

        /// <summary>Sets the number of rows and columns; cells kept where both stay, new ones empty.</summary>
        public void SetSize(int rows, int columns)
        {
            var old = CellData; int oldCols = NumColumns;
            CellData = new List<TableCellData>();
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < columns; c++)
                    CellData.Add(r < NumRows && c < oldCols ? old[r * oldCols + c] : new TableCellData());
            RowHeights = Enumerable.Range(0, rows).Select(r => r < NumRows ? RowHeights[r] : 10.0).ToList();
            ColumnWidths = Enumerable.Range(0, columns).Select(c => c < oldCols ? ColumnWidths[c] : 60.0).ToList();
        }

        public void SetRowHeight(double height) { for (int r = 0; r < NumRows; r++) RowHeights[r] = height; }

        internal override IEnumerable<Point3d> BoundPoints() => new[] { Position, new Point3d(Position.X + ColumnWidths.Sum(), Position.Y - RowHeights.Sum(), Position.Z) };

        /// <summary>
        /// Only the position and the sizes follow the matrix here. The scale is the length of the
        /// transformed X axis, and any rotation is dropped, whereas the host's table also turns its
        /// direction.
        /// </summary>
        public override void TransformBy(Matrix3d m)
        {
            double s = m.Apply(Vector3d.XAxis).Length;
            Position = Position.TransformBy(m);
            RowHeights = RowHeights.Select(h => h * s).ToList();
            ColumnWidths = ColumnWidths.Select(w => w * s).ToList();
            foreach (var cell in CellData) cell.TextHeight *= s;
        }

        public partial class Column
        {
            readonly Table _table; readonly int _index;
            internal Column(Table table, int index) { _table = table; _index = index; }
            public double Width { get => _table.ColumnWidths[_index]; set => _table.ColumnWidths[_index] = value; }
        }

        public partial class CellRange
        {
            readonly Table _table;
            internal CellRange(Table table) { _table = table; }
            public TableCellData this[int row, int column] => _table.CellData[row * _table.NumColumns + column];
        }
    }
}

/*
 * Keeps a logical grid of fixed-size cells for sensor group controls and positions each control by
 * setting its Margin to the top-left pixel of its cell. AddToGrid fills the first free cell and
 * grows the grid when none is left. SetPostitionOfGroup maps a drop point to a cell and then does
 * one of three things: it moves the control there, shifts a run of occupied cells right or down to
 * open a slot, or first adds rows or columns when the point lies beyond the grid. Cells and each
 * control's own rowIndex and columnIndex are updated together, and ClearCell on the old cell
 * relies on those indices.
 */
using Melissa.Controls;
using System.Collections.Generic;
using System.Windows;

namespace Melissa.View
{
    /// <summary>
    /// One slot of the grid. Placement code reads isEmpty to decide whether the slot is free, and
    /// reads sensGroupControl to find the control to shift.
    /// </summary>
    class LogicCell
    {
        public int RowIndex;            // индекс строки
        public int ColumnIndex;         // индекс колонки
        public SensorsGroupControl sensGroupControl;  // ссылка на контрол
        public bool isEmpty = true;     // свободна
    }
   
    
    class GroupsLogicGrid
    {
        public int MIN_GRID_WIDTH;       // минимальная ширина сетки (в пикселях)
        public int MIN_GRID_HEIGHT;      // минимальная высота сетки (в пикселях)

        /// <summary>
        /// With MARGIN_LEFT this gives the column pitch of 186 + 30 = 216 px, which every
        /// pixel/column conversion uses; rows likewise use 220 + 30 = 250 px.
        /// </summary>
        public int CELL_WIDTH;          // реальная ширина ячейки (в пикселях)
        public int CELL_HEIGHT;         // реальная высота ячейки (в пикселях)
        /// <summary>
        /// AddRow and AddColumn keep the outer list at rowsCount rows and every row at columnsCount
        /// cells, so the counters and list counts are used interchangeably.
        /// </summary>
        public int rowsCount;           // количество строк logicCell
        public int columnsCount;        // количество колонок logicCell        

        public int MARGIN_LEFT;         // отступ для каждого элемента в строке (в пикселях)
        public int MARGIN_TOP;          // отступ для каждого элемента в колонке (в пикселях)
        /// <summary>
        /// These are the offsets of column 0 and row 0 from the grid origin. The constructor does
        /// not set them, so they are 0 when the initial counts are computed.
        /// </summary>
        public int MARGIN_LEFT_FIRST;
        public int MARGIN_TOP_FIRST;
        
        private List<List<LogicCell>> cellsList;     // общий лист с хранением указателей на ячейки

        public GroupsLogicGrid()
        {
            MARGIN_LEFT = 30;
            MARGIN_TOP = 30;
            MIN_GRID_WIDTH = 1118;
            MIN_GRID_HEIGHT = 573;

            CELL_HEIGHT = 220;          // определяется ОДИН РАЗ
            CELL_WIDTH = 186;            // определяется ОДИН РАЗ

            // (573 - 0) / 250 = 2 rows.
            rowsCount = (MIN_GRID_HEIGHT - MARGIN_TOP_FIRST) / (CELL_HEIGHT + MARGIN_TOP);
            // 1118 / 216 = 5 columns, since 5 * 216 = 1080 fits and 6 * 216 does not.
            columnsCount = ( MIN_GRID_WIDTH - MARGIN_LEFT_FIRST) / (CELL_WIDTH + MARGIN_LEFT);

            cellsList = new List<List<LogicCell>>();

            for (int rowIndex = 0; rowIndex < rowsCount; rowIndex++)
            {
                List<LogicCell> currentRow = new List<LogicCell>();
                cellsList.Add(currentRow);

                for (int columnIndex = 0; columnIndex < columnsCount; columnIndex++)
                {
                    LogicCell currentCell = new LogicCell();
                    currentCell.RowIndex = rowIndex;
                    currentCell.ColumnIndex = columnIndex;                   
                    currentRow.Add(currentCell);
                }
            }
        }
      

        /// <summary>
        /// The new cell's ColumnIndex is the old count, which is why columnsCount is incremented
        /// only after the loop.
        /// </summary>
        private void AddColumn()
        {
            for (int rowIndex = 0; rowIndex < rowsCount; rowIndex++)
            {
                LogicCell newCell = new LogicCell();
                newCell.RowIndex = rowIndex;
                newCell.ColumnIndex = columnsCount;
                
                cellsList[rowIndex].Add(newCell);
            }
            columnsCount++;
        }
        private void AddRow()
        {
            cellsList.Add(new List<LogicCell>());

            for (int columnIndex = 0; columnIndex < columnsCount; columnIndex++)
            {
                LogicCell newCell = new LogicCell();
                newCell.ColumnIndex = columnIndex;
                newCell.RowIndex = rowsCount;
 
                // rowsCount still holds the old count here, so it indexes the row appended above.
                cellsList[rowsCount].Add(new LogicCell());                               
            }
            rowsCount++;
        }

        // координаты левого верхнего угла
        private int GetXPos(int columnIndex)
        {
            return columnIndex * (CELL_WIDTH + MARGIN_LEFT) + MARGIN_LEFT_FIRST;
        }
        private int GetYPos(int rowIndex)
        {
            // For example, row 2 starts at 2 * 250 + 0 = 500 px.
            return rowIndex * (CELL_HEIGHT + MARGIN_TOP) + MARGIN_TOP_FIRST;
        }
        
        private int GetRowIndex(int y)
        {
            // The divisor matches the placement pitch. For example, y = 480 gives
            // 480 / (220 + 30) = row 1.
            return (y - MARGIN_TOP_FIRST) / (CELL_HEIGHT + MARGIN_TOP);
        }
        private int GetColumnIndex(int x)
        {
            // Same rule as for rows. For example, x = 450 gives 450 / (186 + 30) =
            // column 2.
            return (x - MARGIN_LEFT_FIRST) / (CELL_WIDTH + MARGIN_LEFT);
        }

        // смещение относительно начала координат
        private int GetDeltaX(int x)
        {
            // Distance into the computed column. SetPostitionOfGroup compares it with MARGIN_LEFT
            // to choose insertion before or after the target. For example, x = 450 gives 450 % 216
            // = 18.
            return (x - MARGIN_LEFT_FIRST) % (CELL_WIDTH + MARGIN_LEFT);
        }
        /// <summary>
        /// For example, y = 480 gives 480 % 250 = 230, which is above MARGIN_TOP, so a drop there
        /// inserts below row 1.
        /// </summary>
        private int GetDeltaY(int y)
        {
            return (y - MARGIN_TOP_FIRST) % (CELL_HEIGHT + MARGIN_TOP);
        }

        private void ClearCell(int row, int column)
        {
            cellsList[row][column].isEmpty = true;
            cellsList[row][column].sensGroupControl = null;
        }

        /// <summary>
        /// Scans rows top to bottom and columns left to right, and returns at the first free cell.
        /// If every cell is taken, it grows the grid by one line and uses that line's first cell.
        /// </summary>
        public void AddToGrid(SensorsGroupControl sensGroupControl)
        {
            for (var rowIndex = 0; rowIndex < rowsCount; rowIndex++)
                for (var columnIndex = 0; columnIndex < columnsCount; columnIndex++)
                    if (cellsList[rowIndex][columnIndex].isEmpty)
                    {
                        int left = GetXPos(columnIndex);
                        int top = GetYPos(rowIndex);

                        sensGroupControl.Margin = new Thickness(left, top, 0, 0);
                        cellsList[rowIndex][columnIndex].isEmpty = false;

                        sensGroupControl.rowIndex = rowIndex;
                        sensGroupControl.columnIndex = columnIndex;

                        cellsList[rowIndex][columnIndex].sensGroupControl = sensGroupControl;

                        return;
                    }

            // The grid grows downward while rows stay fewer than columns minus one. From a full 2
            // x 5 grid: 2 < 4 adds a third row, 3 < 4 adds a fourth, and a full 4 x 5 grid gets a
            // sixth column.
            if (rowsCount < columnsCount - 1)
            {
                AddRow();
                int left = GetXPos(0);
                int top = GetYPos(rowsCount - 1);
                // Only the first cell of the new row is taken; the rest stay free for later scans.
                cellsList[rowsCount - 1][0].isEmpty = false;
                
                sensGroupControl.rowIndex = rowsCount-1;
                sensGroupControl.columnIndex = 0;

                sensGroupControl.Margin = new Thickness(left, top, 0, 0);
                cellsList[rowsCount - 1][0].sensGroupControl = sensGroupControl;
            }
            else
            {
                AddColumn();
                int left = GetXPos(columnsCount - 1);
                int top = GetYPos(0);

                sensGroupControl.rowIndex = 0;
                sensGroupControl.columnIndex = columnsCount - 1;

                cellsList[0][columnsCount-1].isEmpty = false;
                cellsList[0][columnsCount - 1].sensGroupControl = sensGroupControl;

                sensGroupControl.Margin = new Thickness(left, top, 0, 0);
            }
        }
        
        /// <summary>
        /// Records the control in the cell and moves it there, but does not free its previous cell.
        /// In the shift loops that cell is overwritten by the next placement, or by the caller when
        /// it is the start cell.
        /// </summary>
        private void SetPositionByIndex(int rowIndex, int columnIndex, SensorsGroupControl sensControl)
        {
            sensControl.rowIndex = rowIndex;
            sensControl.columnIndex = columnIndex;

            LogicCell currentCell = cellsList[rowIndex][columnIndex];
            currentCell.sensGroupControl = sensControl;

            int left = GetXPos(columnIndex);
            int top = GetYPos(rowIndex);
            currentCell.isEmpty = false;
            currentCell.sensGroupControl.Margin = new Thickness(left, top, 0, 0);
        }
        
        /// <summary>
        /// Pushes the run of occupied cells starting at startColIndex one column right, stopping at
        /// the first empty cell. Each step places the carried control and carries the cell's old
        /// occupant onward. For a row [A, B, empty, C] from column 0, A moves to 1, B moves to 2
        /// and C stays. The start cell keeps its old reference until the caller stores the dropped
        /// control there.
        /// </summary>
        private void MoveColumns(int startRowIndex, int startColIndex, int colCount, int rowCount)
        {
            for (int currentRowIndex = startRowIndex; currentRowIndex < startRowIndex + rowCount; currentRowIndex++)
            {
                SensorsGroupControl sensControl = null;
                for (int currentColIndex = startColIndex; currentColIndex < cellsList[startRowIndex].Count; currentColIndex++)
                {
                    SensorsGroupControl nextControl = cellsList[currentRowIndex][currentColIndex].sensGroupControl;

                    if (sensControl != null)
                        SetPositionByIndex(currentRowIndex, currentColIndex, sensControl);
                    sensControl = nextControl;
                   
                    if (sensControl == null)
                        break;
                    // If the run reaches the last column, a column is added so that the final
                    // carried control has a cell.
                    if (currentColIndex == cellsList[currentRowIndex].Count - 1 && sensControl != null)
                    {
                        AddColumn();
                        SetPositionByIndex(currentRowIndex, currentColIndex + 1, sensControl);
                        return;
                    }
                }
            }
        }
        /// <summary>
        /// Same shift as MoveColumns, but downward within a column, adding a row when the run
        /// reaches the bottom.
        /// </summary>
        private void MoveRows(int startRowIndex, int startColIndex, int colCount, int rowCount)
        {
            for (int currentColIndex = startColIndex; currentColIndex < startColIndex + colCount; currentColIndex++)
            {
                SensorsGroupControl sensControl = null;
                for (int currentRowIndex = startRowIndex; currentRowIndex < cellsList.Count; currentRowIndex++)
                {

                    SensorsGroupControl nextControl = cellsList[currentRowIndex][currentColIndex].sensGroupControl;
                    if (sensControl != null)
                        SetPositionByIndex(currentRowIndex, currentColIndex, sensControl);
                    sensControl = nextControl;

                    if (sensControl == null)
                        break;
                    if (currentRowIndex == cellsList.Count - 1 && sensControl != null)
                    {
                        AddRow();
                        SetPositionByIndex(currentRowIndex + 1, currentColIndex, sensControl);

                        return;
                    }
                }
            }
        }
  
        /// <summary>
        /// Moves an already placed control to the cell under a drop point given in grid pixels. A
        /// free target simply takes the control. An occupied target in the control's own row or
        /// column is opened by shifting. A point beyond the grid first adds the missing rows or
        /// columns.
        /// </summary>
        public void SetPostitionOfGroup(SensorsGroupControl sensGroupControl, Point mousePoint)
        {
            int x = (int)mousePoint.X;
            int y = (int)mousePoint.Y;

            // приводим индекс в нормальный вид
            int rowIndex = GetRowIndex(y);
            int colIndex = GetColumnIndex(x);             
            
            // смещение относительно начала координат (используется если не нашли свободную ячейку)
            int deltaX = GetDeltaX(x);
            int deltaY = GetDeltaY(y);

            if (rowIndex < rowsCount)
            {
                if (colIndex < columnsCount)
                {
                    // если место свободно
                    if (cellsList[rowIndex][colIndex].isEmpty == true)
                    {
                        // The control snaps to the cell's corner rather than staying at the raw
                        // drop point.
                        x = GetXPos(colIndex);
                        y = GetYPos(rowIndex);
                        
                        cellsList[rowIndex][colIndex].isEmpty = false;

                        ClearCell(sensGroupControl.rowIndex, sensGroupControl.columnIndex);
                        sensGroupControl.rowIndex = rowIndex;
                        sensGroupControl.columnIndex = colIndex;
                        cellsList[rowIndex][colIndex].sensGroupControl = sensGroupControl;

                        sensGroupControl.Margin = new Thickness(x, y, 0, 0);
                    }

                    // если же место занято
                    else
                    {
                        // в таком случае двигаем элементы строки (или столбца) 
                        // для образования новой ячейки в строке (или столбце)
                        
                        // смещение по X (столбцы)
                        if (rowIndex == sensGroupControl.rowIndex)
                        {
                            // Dropping onto its own cell changes nothing. An occupied target that
                            // shares neither row nor column with the control also matches neither
                            // branch, so the grid and Margin stay unchanged.
                            if (colIndex != sensGroupControl.columnIndex)
                            {
                                // A drop past the first MARGIN_LEFT pixels of the column inserts
                                // after the target. For example, x = 500 gives column 2 with
                                // offset 68, so the control goes to column 3, while x = 450 gives
                                // offset 18 and the control takes column 2.
                                if (deltaX > MARGIN_LEFT)
                                {
                                    if (colIndex + 1 == columnsCount)
                                        AddColumn();
                                    MoveColumns(rowIndex, colIndex+1, 1, 1);

                                    x = GetXPos(colIndex + 1);
                                    y = GetYPos(rowIndex);

                                    // ClearCell runs after the shift using the control's current
                                    // indices. If the shift moved the dragged control,
                                    // SetPositionByIndex has already pointed them at its shifted
                                    // cell.
                                    ClearCell(sensGroupControl.rowIndex, sensGroupControl.columnIndex);
                                    sensGroupControl.columnIndex = colIndex + 1;
                                    sensGroupControl.rowIndex = rowIndex;

                                    cellsList[rowIndex][colIndex+1].sensGroupControl = sensGroupControl;
                                    cellsList[rowIndex][colIndex+1].isEmpty = false;

                                    sensGroupControl.Margin = new Thickness(x, y, 0, 0);

                                    
                                }
                                else
                                {
                                    MoveColumns(rowIndex, colIndex, 1, 1);

                                    x = GetXPos(colIndex);
                                    y = GetYPos(rowIndex);

                                    ClearCell(sensGroupControl.rowIndex, sensGroupControl.columnIndex);
                                    sensGroupControl.columnIndex = colIndex;
                                    sensGroupControl.rowIndex = rowIndex;

                                    // isEmpty needs no update: the target was occupied, and
                                    // MoveColumns never writes the start cell.
                                    cellsList[rowIndex][colIndex].sensGroupControl = sensGroupControl;
                                    sensGroupControl.Margin = new Thickness(x, y, 0, 0);
                                }
                            }
                        }
                        
                        // смещение по Y (строки) 
                        else if (colIndex == sensGroupControl.columnIndex)
                        {
                            // Same rule for rows: y = 480 gives row 1 with offset 230 >
                            // MARGIN_TOP, so the control goes to row 2.
                            if (deltaY > MARGIN_TOP)
                            {
                                if (rowIndex + 1 == rowsCount)
                                    AddRow();
                                MoveRows(rowIndex+1, colIndex, 1 , 1);

                                x = GetXPos(colIndex);
                                y = GetYPos(rowIndex+1);

                                ClearCell(sensGroupControl.rowIndex, sensGroupControl.columnIndex);
                                sensGroupControl.columnIndex = colIndex;
                                sensGroupControl.rowIndex = rowIndex + 1;

                                cellsList[rowIndex + 1][colIndex].sensGroupControl = sensGroupControl;
                                cellsList[rowIndex + 1][colIndex].isEmpty = false;

                                sensGroupControl.Margin = new Thickness(x, y, 0, 0);
                            }
                            else
                            {
                                // The target's occupant and the run below it move down one row,
                                // and the control takes the target.
                                MoveRows(rowIndex, colIndex, 1, 1);

                                x = GetXPos(colIndex);
                                y = GetYPos(rowIndex);

                                ClearCell(sensGroupControl.rowIndex, sensGroupControl.columnIndex);
                                sensGroupControl.columnIndex = colIndex;
                                sensGroupControl.rowIndex = rowIndex;

                                cellsList[rowIndex][colIndex].sensGroupControl = sensGroupControl;
                                sensGroupControl.Margin = new Thickness(x, y, 0, 0);
                            }
                        }
                    }
                }
                else // добавление новых ячеек ПО ГОРИЗОНТАЛИ (если попало за пределы сетки)
                {
                    // добавление новых ячеек
                    for (int i = columnsCount; i <= colIndex; i++)
                        AddColumn();
                    
                    // The loop above adds columns until colIndex exists. With 5 columns and x =
                    // 1300 (column 6), it adds two, giving 7, and the new target cell is free.
                    x = GetXPos(colIndex);
                    y = GetYPos(rowIndex);

                    ClearCell(sensGroupControl.rowIndex, sensGroupControl.columnIndex);
                    sensGroupControl.columnIndex = colIndex;
                    sensGroupControl.rowIndex = rowIndex;
                    cellsList[rowIndex][colIndex].isEmpty = false;
                    cellsList[rowIndex][colIndex].sensGroupControl = sensGroupControl;

                    sensGroupControl.Margin = new Thickness(x,y,0,0);
                }
            }
            else // добавление новых ячеек ПО ВЕРТИКАЛИ (если попало за пределы сетки)
            {
                // Adds rows until rowIndex exists. On the first pass it also widens the grid if
                // colIndex lies past the last column, so the target cell exists and is free.
                for (int i = rowsCount; i <= rowIndex; i++)
                {
                    AddRow();
                    if (columnsCount <= colIndex)
                        for (int j = columnsCount; j <= colIndex; j++)
                            AddColumn();
                }
                    
                x = GetXPos(colIndex);
                y = GetYPos(rowIndex);

                ClearCell(sensGroupControl.rowIndex, sensGroupControl.columnIndex);
                sensGroupControl.columnIndex = colIndex;
                sensGroupControl.rowIndex = rowIndex;
                cellsList[rowIndex][colIndex].isEmpty = false;
                cellsList[rowIndex][colIndex].sensGroupControl = sensGroupControl;

                sensGroupControl.Margin = new Thickness(x, y, 0, 0);
            }
        }
    }
}

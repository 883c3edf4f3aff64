/*
 * Maps equipment slots onto cells below the regular inventory grid. Belongs and WasInSlot test
 * whether a cell is part of the free grid or a given slot's own cell, and GamepadCell moves
 * controller selection onto cells that exist.
 */
namespace ValheimPureQoLModPack.Utils
{
    // The equipment slots (gear and the visual set) as cells of the inventory grid: the gear
    // slots on the row below the last grid row, the look slots on the row after that, each
    // at x == its slot index.
    //
    // Pure rules, no game state.
    public static class SlotCells
    {
        public const int GearCells = 6;
        public const int LookCells = 4;

        public static bool Belongs(int slotIndex, int x, int y, int rows, bool lookOn)
        {
            if (y < rows) return true; // the rest of the free grid

            // Only the cell at x == slotIndex in the first six columns counts, so a slot index of
            // 6 or more has no gear cell.
            if (y == rows) return x < GearCells && x == slotIndex;

            // When lookOn is false, or the row is past the look row, no cell belongs.
            return lookOn && y == rows + 1 && x < LookCells && x == slotIndex;
        }

        // a cell in one of the slot rows that belongs to this slot
        public static bool WasInSlot(int slotIndex, int x, int y, int rows, bool lookOn)
        {
            return y >= rows && Belongs(slotIndex, x, y, rows, lookOn);
        }

        // where the controller lands after a move: a free grid cell stays where the move left
        // it, a move up out of the slot rows lands on the grid's last row, and anything else
        // lands on the last slot row, clamped onto its columns
        public static Vector2i GamepadCell(Vector2i from, Vector2i to, int rows, bool look)
        {
            if (to.y < rows) return to;

            int slotRow = look ? rows + 1 : rows;
            // A move upward that doesn't land on the last slot row goes to the grid's last row, or
            // to row 0 when there are no rows.
            if (to.y != slotRow && to.y < from.y) return new Vector2i(to.x, rows > 0 ? rows - 1 : 0);

            int columns = look ? LookCells : GearCells;
            // With the look row on, x 5 clamps to column 3.
            return new Vector2i(to.x < columns ? to.x : columns - 1, slotRow);
        }
    }
}

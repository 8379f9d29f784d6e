/*
 * Maps touch IDs onto a fixed table of 16 slots and turns each raw Down, Move or Up event into
 * zero or one slot-indexed Action. Update dispatches on the event kind, and the three handlers
 * share the slots array. In that array an id of -1 marks a free slot, which Lookup(-1) finds. A
 * Move for an unknown id claims a free slot as a Down would, and an Up frees its slot. An event
 * that finds no slot is logged and produces an empty array.
 */
using System;
using System.Collections.Generic;
using BrilaLix.renviNo.Common;

namespace BrilaLix.renviNo.Frontend
{

    public class Touch
    {

        public enum Event
        {
            Down,
            Move,
            Up
        }

        /// <summary>
        /// Reported change for one slot; slot is the table index rather than the touch id, and down
        /// is false only for a release.
        /// </summary>
        public class Action
        {

            public int slot;
            public bool down;
            public uint x;
            public uint y;

            public Action (int slot, bool down, uint x, uint y)
            {
                this.slot = slot;
                this.down = down;
                this.x = x;
                this.y = y;
            }

        }

        const int TOUCH_POINTS_MAX = 16;

        private Slot[] slots;

        public Touch ()
        {
            slots = new Slot[TOUCH_POINTS_MAX];
            for (int i = 0; i < TOUCH_POINTS_MAX; i++) {
                slots[i] = new Slot ();
            }
        }

        /// <summary>
        /// Linear scan that returns the first slot whose id matches, or -1; passing -1 finds the
        /// first free slot.
        /// </summary>
        private int Lookup (int id)
        {
            for (int i = 0; i < slots.Length; i++) {
                if (slots [i].id == id) {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns an empty array when the event is dropped or a move repeats the stored position;
        /// otherwise it holds exactly one action.
        /// </summary>
        public Action [] Update (int id, uint x, uint y, Event evt)
        {
            List<Action> actions = new List<Action> ();

            if (evt == Event.Down) {
                UpdateDown (ref actions, id, x, y);
            } else if (evt == Event.Move) {
                UpdateMove (ref actions, id, x, y);
            } else if (evt == Event.Up) {
                UpdateUp (ref actions, id, x, y);
            }

            return actions.ToArray ();
        }

        private void UpdateDown (ref List<Action> actions, int id, uint x, uint y)
        {
            // Takes the first free slot without checking whether this id already holds one.
            int slot = Lookup (-1);
            if (slot == -1) {
                Logger.Print ("Touch DOWN event {0} dropped due lack of slots", id);
                return;
            }
            slots [slot].id = id;
            slots [slot].down = true;
            slots [slot].x = x;
            slots [slot].y = y;
            actions.Add (new Action (slot, true, x, y));
        }

        private void UpdateMove (ref List<Action> actions, int id, uint x, uint y)
        {
            int slot = Lookup (id);
            if (slot == -1) {
                slot = Lookup (-1);
                if (slot == -1) {
                    Logger.Print ("Touch Move event {0} due lack of slots", id);
                    return;
                }
                slots [slot].id = id;
                slots [slot].down = true;
                slots [slot].x = x;
                slots [slot].y = y;
                actions.Add (new Action (slot, true, x, y));
                return;
            }
            // Unchanged coordinates yield no action, so a repeated move to the same point stays
            // silent.
            if (slots [slot].x == x && slots [slot].y == y) {
                return;
            }
            slots [slot].x = x;
            slots [slot].y = y;
            actions.Add (new Action (slot, true, x, y));
        }

        private void UpdateUp (ref List<Action> actions, int id, uint x, uint y)
        {
            int slot = Lookup (id);
            if (slot == -1) {
                Logger.Print ("Touch UP event {0} with no DOWN event", id);
                return;
            }
            // Setting id back to -1 returns the slot to the free pool, while x and y keep the
            // release position.
            slots [slot].id = -1;
            slots [slot].down = false;
            slots [slot].x = x;
            slots [slot].y = y;
            actions.Add (new Action (slot, false, x, y));
        }

        /// <summary>
        /// State for one table entry, which starts free and not pressed.
        /// </summary>
        private class Slot
        {
            public bool down = false;
            public int id = -1;
            public uint x;
            public uint y;

            public Slot ()
            {
            }
        }
    }
}

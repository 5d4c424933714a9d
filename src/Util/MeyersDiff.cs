/*
 * Computes an edit script between two lists using the middle-snake, divide-and-conquer form of the
 * O(ND) diff. The public Diff strips the common prefix. Then _ses asks find_middle_snake where a
 * forward search and a reverse search overlap, records that overlap as a Match, and recurses on
 * the parts to its left and right. Both searches keep their furthest x per diagonal in one shared
 * buffer reached through the indexer. Diff sets the comparer, edit list, buffer and distance cap
 * as fields, so one instance runs one diff at a time.
 */
#define LOGGING

using System;
using System.Collections.Generic;

namespace Selbevio.Util
{
    public class MeyersDiff<T>
    {
        /// <summary>
        /// (x, y) is where the overlapping snake starts and (u, v) where it ends, as offsets into
        /// the current a and b ranges; u - x is its length.
        /// </summary>
        private class MiddleSnake {
            public int x;
            public int y;

            public int u;
            public int v;
        }

        private IEqualityComparer<T> cmp;
        private int[] buf;
        private List<DiffEdit> ses;
        /// <summary>
        /// This caps the edit distance searched; Diff sets it to ten times the longer list when no
        /// cap is given.
        /// </summary>
        private int dmax;

        private int FV(int k) { return this[k,0]; }
        private int RV(int k) { return this[k,1]; }

        /// <summary>
        /// Keeps the forward (r = 0) and reverse (r = 1) values of each diagonal k in adjacent
        /// slots, with positive and non-positive diagonals interleaved. k = 0 uses slots 0 and 1, k
        /// = 1 uses 2 and 3, k = -1 uses 4 and 5, and k = 2 uses 6 and 7; this[-2, 1] reads buf[9].
        /// </summary>
        public int this[int k, int r]
        {
            get {
                int a = 0;

                if (k > 0) {
                    a = k * 4 + (r - 2);
                } else {
                    a = (-k) * 4 + r;
                }

                return buf[a];
            }
            set {
                int a = 0;

                if (k > 0) {
                    a = k * 4 + (r - 2);
                } else {
                    a = (-k) * 4 + r;
                }

                buf[a] = value;
            }
        }

        /// <summary>
        /// Returns the subrange's edit distance: 2d - 1 when the paths meet in a forward step, 2d
        /// when they meet in a reverse step, dmax once the cap is reached, or -1 if they never
        /// meet.
        /// </summary>
        private int find_middle_snake(IList<T> a, int aoff, int n, IList<T> b, int boff, int m, out MiddleSnake middle_snake)
        {
            middle_snake = new MiddleSnake();
            int delta = n-m;

            bool odd_delta = (delta & 1) != 0;

            // This bounds the rounds: with n = 3 and m = 2, delta is 1 (odd), so D = 2 + 1 = 3.
            int D = (n+m)/2;
            D += delta & 1;

            // These seeds make round d = 0 start the forward path at x = 0 on diagonal 0 (through
            // FV(1)) and the reverse path at x = n on diagonal delta (through RV(delta - 1)).
            this[1,0] = 0;
            this[delta-1,1] = n;

            for (int d = 0; d <= D; d++)
            {
                if ((2*d-1) >= dmax)
                {
                    // In Meyer's algorithm we should return -1 if
                    // dmax is exceeded.
                    return dmax;
                }

                var k = d;
                for (; k >= -d; k-=2) {
                    int x, y;

                    // This takes the neighbour that reached further. Stepping down from diagonal
                    // k+1 keeps x and inserts an item of b, while stepping right from k-1 adds one
                    // and deletes an item of a. The outermost diagonals have only one neighbour.
                    if (k == -d || k != d && FV(k-1) < FV(k+1))
                    {
                        x = FV(k+1);
                    }
                    else
                    {
                        x = FV(k-1)+1;
                    }

                    y = x - k;

                    middle_snake.x = x;
                    middle_snake.y = y;

                    for (;x < n && y < m && cmp.Equals (a[aoff + x], b[boff + y]); ++x, ++y) {
                        // walk down any snakes until the point of inequality
                    }

                    this[k,0] = x;

                    // With odd delta, a forward path can only meet a reverse path from the
                    // previous round, and only on diagonals within d - 1 of delta. Reaching at
                    // least the reverse x there means the two overlap.
                    if (odd_delta && k >= (delta - (d-1)) && k <= (delta + (d-1)))
                    {
                        if (x >= RV(k))
                        {
                            middle_snake.u = x;
                            middle_snake.v = y;

                            return 2*d-1 ;
                        }
                    }
                }

                // Now we do the same thing, reverse
                k = d;
                for (; k >= -d; k-=2) {
                    // Reverse diagonals are shifted by delta so they index the same absolute
                    // diagonal as the forward values, which lets the two be compared directly.
                    int diag = (n - m) + k;

                    int x, y;

                    if (k == d || (k != -d && RV(diag-1) < RV(diag+1)))
                    {
                        x = RV(diag-1);
                    }
                    else
                    {
                        x = RV(diag+1)-1;
                    }

                    y = x - diag;

                    middle_snake.u = x;
                    middle_snake.v = y;

                    for (;x > 0 && y > 0 && cmp.Equals (a[aoff + x-1], b[boff + y-1]); --x, --y) {
                        // walk down any snakes until the point of inequality
                    };

                    this[diag,1] = x;

                    if (!odd_delta && diag >= -d && diag <= d)
                    {
                        if (x <= FV(diag))
                        {
                            middle_snake.x = x;
                            middle_snake.y = y;

                            return 2*d;
                        }
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// As the callers use it, off indexes b for Insert and a for Match and Delete. Zero-length
        /// edits are dropped, and a new DiffEdit is added only when the list is empty or its last
        /// op differs.
        /// </summary>
        private void _edit(DiffOp op, int off, int len)
        {
            if (len == 0) {
                return;
            }

            if(ses.Count == 0) {
                ses.Add(new DiffEdit(op, off, len));
            }
            else {
                DiffEdit e = ses[ses.Count-1];

                if (e.op != op) {
                    ses.Add(new DiffEdit(op, off, len));
                }
                else {
                    e.len += len;
                }
            }
        }

        private bool _ses(IList<T> a, int aoff, int n, IList<T> b, int boff, int m)
        {
            int D;
            MiddleSnake middle_snake;

            if (n == 0) {
                // Describe all items in B as inserted
                _edit(DiffOp.Insert, boff, m);

                D = m;
            }
            else if (m == 0) {
                // Describe all items in A as deleted
                _edit(DiffOp.Delete, aoff, n);

                D = n;
            }
            else {
                D = find_middle_snake(a, aoff, n, b, boff, m, out middle_snake);

                if (D == -1) {
                    // Couldn't find a reasonable match, bail.
                    return false;
                }

                // We didn't find a snake < dmax, stop here.
                if(D >= dmax) {
                    return true;
                }

                if(ses == null) {
                    return true;
                }

                // For D above 1 the problem splits at the middle snake: the left part ends at (x,
                // y), the snake itself is a Match of u - x items, and the right part starts at (u,
                // v).
                if (D > 1) {
                    if (!_ses (a, aoff, middle_snake.x, b, boff, middle_snake.y)) { // Left of snake
                        return false;
                    }

                    _edit(DiffOp.Match, aoff + middle_snake.x, middle_snake.u - middle_snake.x);

                    aoff += middle_snake.u;
                    boff += middle_snake.v;

                    n -= middle_snake.u;
                    m -= middle_snake.v;

                    if (!_ses (a, aoff, n, b, boff, m)) { // Right of snake
                        return false;
                    }
                }
                else {
                    // With D of 1, exactly one item of b is inserted (when m > n) or one item of a
                    // is deleted. An empty middle snake (x == u) places that item at the end of
                    // the range, otherwise at the start.
                    int x = middle_snake.x;
                    int u = middle_snake.u;

                    // Essentially an insert
                    if (m > n) {
                        if (x == u) {
                            _edit(DiffOp.Match,  aoff, n);
                            _edit(DiffOp.Insert, boff + (m - 1), 1);
                        }
                        else {
                            _edit(DiffOp.Insert, boff, 1);
                            _edit(DiffOp.Match,  aoff, n);
                        }
                    }
                    // Delete
                    else {
                        if (x == u) {
                            _edit(DiffOp.Match,  aoff, m);
                            _edit(DiffOp.Delete, aoff + (n - 1), 1);
                        }
                        else {
                            _edit(DiffOp.Delete, aoff, 1);
                            _edit(DiffOp.Match,  aoff + 1, m);
                        }
                    }
                }
            }

            return true;
        }

        private bool Diff(IList<T> a, int aoff, int n, IList<T> b, int boff, int m, IEqualityComparer<T> cmp, int dmax, List<DiffEdit> ses, int[] buf) {
            this.cmp = cmp;
            this.ses = ses;
            // For example, lists of 3 and 5 items give a dmax of 50 and a 100-int buffer.
            this.dmax = (dmax == 0) ? (10 * Math.Max(a.Count, b.Count)) : dmax;

            if (buf != null) {
                this.buf = buf;
            }
            else {
                this.buf = new int[this.dmax * 2];
            }

            int x = 0, y = 0;
            for (; x < n && y < m && cmp.Equals (a[aoff + x], b[boff + y]); ++x, ++y) {
                // Iterate down any Diagnonal snakes, before doing anything else
            };

            // The common prefix is recorded as one Match before the search, so the recursion
            // starts where the lists first differ.
            _edit(DiffOp.Match, aoff, x);

            return _ses(a, aoff + x, n - x, b, boff + y, m - y);
        }

        public List<DiffEdit> Diff(IList<T> before, IList<T> after, IEqualityComparer<T> cmp) {
            List<DiffEdit> edit = new List<DiffEdit>();

            if (!Diff(before, 0, before.Count, after, 0, after.Count, cmp, 0, edit, null))
                return null;

            return edit;
        }
    }
}

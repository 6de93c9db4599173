/*
 * Builds and caches three groups of values in static fields, all derived from one base point.
 * InitOnce prepares the base point in three forms. EnsureTables/BuildTables produce a 448-entry
 * table of successive doublings. EnsureCodeMatrix/BuildCodeMatrix produce a 64-entry matrix of
 * signed point combinations plus the 28-word PackedWords array. Each Ensure/Init method uses
 * double-checked locking on its own lock object, so concurrent first callers build a value once.
 * BuildTables reads basePoint and BuildCodeMatrix reads baseCached, and only InitOnce fills those
 * two, so InitOnce must run first for either result to start from that point.
 */
using System;

namespace Asn1Codec
{
    internal sealed class CodeTables
    {
        /// <summary>
        /// Assigned 8, 4 and 14 by EnsureCodeMatrix, only when it builds the matrix.
        /// </summary>
        public static int BlockSize;
        public static int Layers;
        public static int Window;
        /// <summary>
        /// Filled by EnsureParams, which BuildCodeMatrix calls when this is still null.
        /// </summary>
        public static FieldParams Parameters = null;
        private static WordPair baseEncoding = new WordPair();
        /// <summary>
        /// Entry p holds the running point after p calls to DoubleExtendedPoint, for p from 0 to
        /// 447; null until EnsureTables or BuildTables assigns it.
        /// </summary>
        public static WordBlock5[] WordTables;
        private static WordBlock5 basePoint = new WordBlock5();
        private static WordRow baseCached = new WordRow();
        /// <summary>
        /// With EnsureCodeMatrix's arguments this holds 8 &lt;&lt; 3 = 64 entries; null or zero
        /// length both count as not built.
        /// </summary>
        public static WordTriple[] CodeMatrix = null;
        /// <summary>
        /// Handed by EnsureParams to FieldParams as Coefficients, with its length of seven as
        /// Count; FieldParams keeps this same array object.
        /// </summary>
        private static uint[] fieldWords = new uint[]{1420278541,3699850605,1916432554,3734191501,1361693039,1001465014,2201345046u};
        /// <summary>
        /// 28 words written by BuildCodeMatrix as two 14-word halves at offsets 0 and 14: one half
        /// holds the reduced bound words, the other the SubtractLimbs output.
        /// </summary>
        public static uint[] PackedWords;
        /// <summary>
        /// Fills baseEncoding, then basePoint from it, then baseCached from basePoint, and each
        /// step reads the previous result, so the order is fixed. The unlocked read skips the lock
        /// once initialized is set. The second read inside the lock stops a thread that waited on
        /// the lock from repeating the work.
        /// </summary>
        public static void InitOnce() { var ready = initialized; if (ready == false)  {
                object initSync;
                System.Threading.Monitor.Enter(initSync = initLock);
                try { ready = initialized; if (ready == false)  {
                        CurveMath.InitializeEncoding(baseEncoding);
                        CurveMath.AssignFromEncodedPoint(ref basePoint,baseEncoding);
                        CurveMath.ConvertToCached(ref baseCached,basePoint);
                        initialized = true;
                    }
                } finally { System.Threading.Monitor.Exit(initSync); }
            }
        }
        private static bool initialized = false;
        private static object initLock = new object();
        /// <summary>
        /// An empty array counts as unbuilt, just like null, so a zero-length CodeMatrix is built
        /// again.
        /// </summary>
        public static void EnsureCodeMatrix() { if (CodeMatrix == null || CodeMatrix.Length == 0)  {
                object matrixSync;
                System.Threading.Monitor.Enter(matrixSync = matrixLock);
                try { if (CodeMatrix == null || CodeMatrix.Length == 0)  {
                        // Rows 8, columns 4, 14 doublings per column: 8*4*14 = 448 clears
                        // BuildCodeMatrix's minimum of 446 and gives 8 << 3 = 64 entries.
                        BlockSize = 1 << 3;
                        Layers = 1 << 2;
                        Window = 14;
                        CodeMatrix = BuildCodeMatrix(BlockSize,Layers,Window);
                    }
                } finally { System.Threading.Monitor.Exit(matrixSync); }
            }
        }
        private static object matrixLock = new object();
        /// <summary>
        /// BuildTables has no lock of its own, so only calls made through here are serialized by
        /// tablesLock.
        /// </summary>
        public static void EnsureTables() { if (WordTables == null || WordTables.Length == 0)  {
                object tablesSync;
                System.Threading.Monitor.Enter(tablesSync = tablesLock);
                try { if (WordTables == null || WordTables.Length == 0)  {
                        WordTables = BuildTables();
                    }
                } finally { System.Threading.Monitor.Exit(tablesSync); }
            }
        }
        private static object tablesLock = new object();
        public static WordBlock5[] BuildTables() {
            {
                // An existing non-empty table is returned unchanged, so a direct call after
                // EnsureTables does not rebuild.
                var existing = WordTables;
                if (existing != null && existing.Length != 0)
                    return WordTables;
            }
            // The doublings below act on this separate WordBlock5, filled from basePoint through
            // AssignExtendedPoint, not on basePoint itself.
            WordBlock5 point = new WordBlock5();
            CurveMath.AssignExtendedPoint(ref point,basePoint);
            WordBlock5[] table = new WordBlock5[448];
            {
                var count = table.Length;
                for (var n=0; n < count; n += 1)
                {
                    table[n] = new WordBlock5();
                }
            }
            // Slot 0 is the starting point; each later slot stores point after one more doubling,
            // so table[447] follows 447 doublings.
            CurveMath.AssignExtendedPoint(ref table[0],point);
            {
                var last = table.Length-1;
                for (var p=1; p <= last; p += 1)
                {
                    CurveMath.DoubleExtendedPoint(point);
                    CurveMath.AssignExtendedPoint(ref table[p],point);
                }
            }
            return table;
        }
        /// <summary>
        /// Returns null if any dimension is below 1 or rows*columns*steps is under 446. Otherwise
        /// it walks a projective point through rows*columns blocks of steps doublings. For each row
        /// it stores 2^(columns-1) signed combinations of that row's column points, in Gray-code
        /// order so that neighbouring entries differ by one table addition or subtraction. As a
        /// side effect it sets PackedWords.
        /// </summary>
        private static WordTriple[] BuildCodeMatrix(int rows, int columns, int steps) {
            if (rows < 1 || columns < 1 || steps < 1 || rows * columns * steps < 446)
                return null;
            WordRow current = new WordRow();
            WordRow sum = new WordRow();
            WordGroup entry = new WordGroup();
            Words16 product = new Words16();
            if (Parameters == null)
                EnsureParams();
            CurveMath.AssignProjectivePoint(ref current,baseCached);
            // multiples[col] takes current right after its first doubling in column col, for col 0
            // to columns-2; the last column gets no entry because its sign is never flipped.
            WordGroup[] multiples = new WordGroup[columns - 1];
            {
                var count = multiples.Length;
                for (var n=0; n < count; n += 1)
                {
                    multiples[n] = new WordGroup();
                }
            }
            // Holds rows << (columns-1) entries, 64 here; carries, result and inverses all share
            // this index.
            Words16[] carries = new Words16[rows << (columns - 1)];
            WordTriple[] result = new WordTriple[rows << (columns - 1)];
            {
                var count = result.Length;
                for (var n=0; n < count; n += 1)
                {
                    result[n] = new WordTriple();
                }
            }
            {
                var count = carries.Length;
                for (var n=0; n < count; n += 1)
                {
                    carries[n] = new Words16();
                }
            }
            Words16[] inverses = new Words16[rows << (columns - 1)];
            {
                var count = inverses.Length;
                for (var n=0; n < count; n += 1)
                {
                    inverses[n] = new Words16();
                }
            }
            uint[] packed = new uint[28];
            // For 448 bits, length = 448/32 + 1 = 15 words; below 14 the 14-word copy further down
            // would run short, hence the throw.
            int length = (rows * columns * steps / 32) + 1;
            if (length < 14)
                throw new System.Security.Cryptography.CryptographicException("Should not happen.");
            uint[] bound = new uint[length];
            int allOnes = -1;
            {
                var count = length;
                for (var n=0; n < count; n += 1)
                {
                    bound[n] = (uint)allOnes;
                }
            }
            // 448 % 32 = 0, so 1 is added to the all-ones last word, which wraps it to 0 under
            // C#'s default unchecked arithmetic.
            bound[length - 1] += (uint)(1 << (rows * columns * steps % 32));
            CurveMath.ReduceBelowModulus(ref bound,length,(uint)0,Parameters);
            // first and second are 0 and 14 in some order, set by the low bit of bound[0] after
            // ReduceBelowModulus. An odd value puts the bound words at offset 14 and the
            // SubtractLimbs output at 0; an even value does the reverse.
            int first = 14 * ((int)bound[0] & 1);
            int second = 14 * (~(int)bound[0] & 1);
            {
                var last = 13;
                for (var n=0; n <= last; n += 1)
                {
                    packed[first+n] = bound[n];
                }
            }
            CurveMath.SubtractLimbs(ref packed,second,bound,14,Parameters.Coefficients,Parameters.Count,-1);
            // With EnsureParams' Degree 14 and Modulus 30, this adds 1 << 30 to packed[second +
            // 13], the last word of the half SubtractLimbs wrote.
            if (Parameters.Modulus != 0)
            {
                var index = second + Parameters.Degree - 1;
                packed[index] += (uint)(1 << (int)Parameters.Modulus);
            }
            PackedWords = packed;
            {
                var lastRow = rows - 1;
                for (var row=0; row <= lastRow; row += 1)
                {
                    // Column 0 sets sum to current and later columns add current's table form, so
                    // after this loop sum is the all-plus combination for the row.
                    for (var col=0; col < columns; ++col)
                    {
                        if (col > 0)
                        {
                            CurveMath.ConvertToTable(ref entry,current);
                            CurveMath.AddTablePoint(ref sum,entry);
                        }
                        else
                            CurveMath.AssignProjectivePoint(ref sum,current);
                        // After the last column of the last row no later column reads current, so
                        // its trailing doublings are skipped.
                        if (col == columns - 1 && row == rows - 1)
                            break;
                        // Each column gets steps doublings: one here and steps-1 in the inner
                        // loop. With steps 14, each column point lies 14 doublings past the
                        // previous one.
                        CurveMath.DoubleProjectivePoint(current);
                        if (col < columns - 1)
                            CurveMath.ConvertToTable(ref multiples[col],current);
                        {
                            var lastStep = steps - 2;
                            for (var p=0; p <= lastStep; p += 1)
                            {
                                CurveMath.DoubleProjectivePoint(current);
                            }
                        }
                    }
                    {
                        var lastCode = (1 << (columns - 1)) - 1;
                        for (var n=0; ; ++n)
                        {
                            // index = (row*8 + 7) ^ gray, so n=0 stores the all-plus sum at
                            // row*8+7. At n=0 the next code is 1, so bit 0 changes, and since that
                            // bit is clear in gray, multiples[0] is subtracted and n=1 stores at
                            // row*8+6. n=2 flips bit 1 by subtraction to row*8+4, and n=3 flips
                            // bit 0 back by addition to row*8+5.
                            int gray = n ^ (n >> 1);
                            int index = (((row + 1) << (columns - 1)) - 1) ^ gray;
                            CurveMath.ConvertToTable(ref entry,sum);
                            CurveMath.AssignPrecomputedPoint(ref result[index],entry.Matrix);
                            CurveMath.h(ref carries[index],entry.Carry);
                            // Breaking after the store gives each row 2^(columns-1) entries, with
                            // one fewer update than stores.
                            if (n >= lastCode)
                                break;
                            int changed = ((n + 1) ^ ((n + 1) >> 1)) ^ gray;
                            var bit = 0;
                            
                            // Consecutive Gray codes differ in exactly one bit, so changed is a
                            // single set bit, and shifting it down to 1 counts its position.
                            while (changed > 1)
                            {
                                {
                                    changed >>= 1;
                                    bit++;
                                }
                            }
                            if ((gray & (1 << bit)) != 0)
                                CurveMath.AddTablePoint(ref sum,multiples[bit]);
                            else
                                CurveMath.SubtractTablePoint(ref sum,multiples[bit]);
                        }
                    }
                }
            }
            // After all rows are stored, every carry goes to y at once. Each entry's Low, High and
            // Mask are then put through F with the matching inverses entry, then n, and written
            // back through h.
            CurveMath.y(ref inverses,carries,rows << (columns - 1));
            {
                var count = rows << (columns - 1);
                for (var n=0; n < count; ++n)
                {
                    CurveMath.F(ref product,result[n].Low,inverses[n]);
                    CurveMath.n(ref product);
                    CurveMath.h(ref result[n].Low,product);
                    CurveMath.F(ref product,result[n].High,inverses[n]);
                    CurveMath.n(ref product);
                    CurveMath.h(ref result[n].High,product);
                    CurveMath.F(ref product,result[n].Mask,inverses[n]);
                    CurveMath.n(ref product);
                    CurveMath.h(ref result[n].Mask,product);
                }
            }
            // Throws when u reports nonzero for inverses[0].
            if (CurveMath.u(inverses[0]) != 0)
                throw new System.Security.Cryptography.CryptographicException("Should not happen.");
            return result;
        }
        /// <summary>
        /// Unlike the Ensure methods above this takes no lock. It sets Degree 14 and Modulus 30,
        /// with fieldWords and its length as Coefficients and Count.
        /// </summary>
        public static void EnsureParams() { if (Parameters == null)  {
                int degree = 7 + 7;
                uint modulus = 30;
                int count = fieldWords.Length;
                Parameters = new FieldParams(degree,modulus,count,fieldWords);
            }
        }
    }
}

/*
 * Declares the plain mutable containers that CodeTables hands to CurveMath: fixed-width groups of
 * int, long and uint slots, bundles of those groups, and the FieldParams record. All are sealed
 * reference types with public fields and no behaviour. Parameterless constructors leave numeric
 * slots at zero, and field initializers give each new instance its own nested objects. Because
 * bundles hold references, assigning a group field or passing a group in shares the object instead
 * of duplicating it.
 */
namespace Asn1Codec
{
    /// <summary>
    /// Ten signed 32-bit slots, A0 to A9; the ten-argument constructor fills them in that order.
    /// </summary>
    internal sealed class Limbs
    {
        public int A0;
        public int A1;
        public int A2;
        public int A3;
        public int A4;
        public int A5;
        public int A6;
        public int A7;
        public int A8;
        public int A9;
        public Limbs()
        {
        }

        public Limbs(int a0, int a1, int a2, int a3, int a4, int a5, int a6, int a7, int a8, int a9)
        {
            A0 = a0;
            A1 = a1;
            A2 = a2;
            A3 = a3;
            A4 = a4;
            A5 = a5;
            A6 = a6;
            A7 = a7;
            A8 = a8;
            A9 = a9;
        }
    }

    /// <summary>
    /// Ten 64-bit slots matching Limbs one for one; a long holds any product of two int values
    /// without overflow.
    /// </summary>
    internal sealed class Tallies
    {
        public long Tally0;
        public long Tally1;
        public long Tally2;
        public long Tally3;
        public long Tally4;
        public long Tally5;
        public long Tally6;
        public long Tally7;
        public long Tally8;
        public long Tally9;
        public Tallies()
        {
        }
    }

    /// <summary>
    /// Each instance starts with three Limbs of its own, so two new ScratchSet objects do not share
    /// any Limbs.
    /// </summary>
    internal sealed class ScratchSet
    {
        public Limbs First = new Limbs();
        public Limbs Second = new Limbs();
        public Limbs Third = new Limbs();
        public ScratchSet()
        {
        }
    }

    internal sealed class ScratchQuad
    {
        public Limbs First = new Limbs();
        public Limbs Second = new Limbs();
        public Limbs Third = new Limbs();
        public Limbs Fourth = new Limbs();
        public ScratchQuad()
        {
        }
    }

    /// <summary>
    /// Same four-Limbs layout as ScratchQuad, but a distinct type, so one cannot be passed where
    /// the other is expected.
    /// </summary>
    internal sealed class ScratchQuadB
    {
        public Limbs First = new Limbs();
        public Limbs Second = new Limbs();
        public Limbs Third = new Limbs();
        public Limbs Fourth = new Limbs();
        public ScratchQuadB()
        {
        }
    }

    internal sealed class LimbTriple
    {
        public Limbs Head;
        public Limbs Middle;
        public Limbs Tail;
        public LimbTriple()
        {
            Head = new Limbs();
            Middle = new Limbs();
            Tail = new Limbs();
        }

        /// <summary>
        /// Keeps the given references as they are: the triple and the caller share these Limbs, and
        /// null arguments stay null.
        /// </summary>
        public LimbTriple(Limbs head, Limbs middle, Limbs tail)
        {
            Head = head;
            Middle = middle;
            Tail = tail;
        }
    }

    internal sealed class LimbQuad
    {
        public Limbs First = new Limbs();
        public Limbs Second = new Limbs();
        public Limbs Third = new Limbs();
        public Limbs Fourth = new Limbs();
        public LimbQuad()
        {
        }
    }

    /// <summary>
    /// Sixteen unsigned 32-bit words; BuildCodeMatrix uses it for carries, inverses and products,
    /// and every larger bundle is made of it.
    /// </summary>
    internal sealed class Words16
    {
        public uint Word0;
        public uint Word1;
        public uint Word2;
        public uint Word3;
        public uint Word4;
        public uint Word5;
        public uint Word6;
        public uint Word7;
        public uint Word8;
        public uint Word9;
        public uint Word10;
        public uint Word11;
        public uint Word12;
        public uint Word13;
        public uint Word14;
        public uint Word15;
        public Words16()
        {
        }

        public Words16(uint word0, uint word1, uint word2, uint word3, uint word4, uint word5, uint word6, uint word7, uint word8, uint word9, uint word10, uint word11, uint word12, uint word13, uint word14, uint word15)
        {
            Word0 = word0;
            Word1 = word1;
            Word2 = word2;
            Word3 = word3;
            Word4 = word4;
            Word5 = word5;
            Word6 = word6;
            Word7 = word7;
            Word8 = word8;
            Word9 = word9;
            Word10 = word10;
            Word11 = word11;
            Word12 = word12;
            Word13 = word13;
            Word14 = word14;
            Word15 = word15;
        }
    }

    /// <summary>
    /// InitOnce's baseEncoding is of this type and is filled by CurveMath.InitializeEncoding.
    /// </summary>
    internal sealed class WordPair
    {
        public Words16 Primary = new Words16();
        public Words16 Secondary = new Words16();
        public WordPair()
        {
        }
    }

    /// <summary>
    /// basePoint and every WordTables entry are of this type and are written through CurveMath's
    /// extended-point calls.
    /// </summary>
    internal sealed class WordBlock5
    {
        public Words16 Slot0 = new Words16();
        public Words16 Slot1 = new Words16();
        public Words16 Slot2 = new Words16();
        public Words16 Slot3 = new Words16();
        public Words16 Slot4 = new Words16();
        public WordBlock5()
        {
        }
    }

    /// <summary>
    /// baseCached, and the running point and sum in BuildCodeMatrix, are of this type.
    /// </summary>
    internal sealed class WordRow
    {
        public Words16 Lane0 = new Words16();
        public Words16 Lane1 = new Words16();
        public Words16 Lane2 = new Words16();
        public Words16 Lane3 = new Words16();
        public Words16 Lane4 = new Words16();
        public WordRow()
        {
        }
    }

    /// <summary>
    /// One CodeMatrix entry; BuildCodeMatrix rewrites Low, High and Mask in place during its last
    /// pass.
    /// </summary>
    internal sealed class WordTriple
    {
        public Words16 Low = new Words16();
        public Words16 High = new Words16();
        public Words16 Mask = new Words16();
        public WordTriple()
        {
        }
    }

    /// <summary>
    /// ConvertToTable fills this; BuildCodeMatrix then stores Matrix into a result entry and Carry
    /// into the carries entry at the same index.
    /// </summary>
    internal sealed class WordGroup
    {
        public WordTriple Matrix = new WordTriple();
        public Words16 Carry = new Words16();
        public WordGroup()
        {
        }
    }

    /// <summary>
    /// Keeps the Coefficients array it is given, not a duplicate. Through EnsureParams that array
    /// is fieldWords itself, so a change to either shows in both. Degree 14 puts BuildCodeMatrix's
    /// Modulus adjustment on the last word of a 14-word half.
    /// </summary>
    internal sealed class FieldParams
    {
        public int Degree;
        public uint Modulus;
        public int Count;
        public uint[] Coefficients;
        public FieldParams(int degree, uint modulus, int count, uint[] coefficients)
        {
            Degree = degree;
            Modulus = modulus;
            Count = count;
            Coefficients = coefficients;
        }
    }
}

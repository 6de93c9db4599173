/*
 * Represents an affine point with two BigNumber coordinates, plus one shared Infinity instance
 * whose coordinates are both null. Only the private constructor builds Infinity, and the public
 * one demands both coordinates, so null coordinates belong to Infinity alone. Equals treats
 * Infinity as equal only to itself, and GetHashCode gives it 0.
 */
namespace Asn1Codec 
{
    using System;

    internal sealed class AffinePoint
    {
        /// <summary>
        /// Compared by reference in Equals and GetHashCode, so this instance is the only point
        /// treated as infinity.
        /// </summary>
        public static readonly AffinePoint Infinity = new AffinePoint();
        
        private BigNumber x = null;
        
        private BigNumber y = null;
        
        private AffinePoint()
        {
            x = this.y = null;
        }
        
        public AffinePoint(BigNumber x, BigNumber y)
        {
            // Throws when either coordinate is null, e.g. (x, null) fails, which keeps null
            // coordinates reserved for Infinity.
            if (!((x == null) ? false : !(y == null)))
            {
                throw new NullReferenceException("Affine coordinate x or y is null");
            }
            
            this.x = x;
            this.y = y;
        }
        
        public BigNumber X()
        {
            return x;
        }
        
        public BigNumber Y()
        {
            return this.y;
        }
        
        public override bool Equals(object obj)
        {
            bool check = !object.ReferenceEquals(null, obj);
            if (!check)
            {
                return false;
            }
            
            check = !object.ReferenceEquals(this, obj);
            if (!check)
            {
                return true;
            }
            
            // Reached only when obj is a different object, so Infinity never equals anything but
            // itself.
            check = !object.ReferenceEquals(this, Infinity);
            if (!check)
            {
                return false;
            }
            
            check = GetType() == obj.GetType();
            if (!check)
            {
                return false;
            }
            
            return x.Equals(((AffinePoint) obj).x) && this.y.Equals(((AffinePoint) obj).y);
        }
        
        public override int GetHashCode()
        {
            // For Infinity this is true through the reference check in Equals, giving hash 0.
            if (Equals(Infinity))
            {
                return 0;
            }
            
            return x.GetHashCode() << 5 + this.y.GetHashCode();
        }
    }
}

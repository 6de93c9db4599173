/*
 * Describes an elliptic curve by its field, two coefficients and an optional seed, checking the
 * inputs in the constructor. Nulls are rejected first, then each coefficient is checked against
 * the field; for a PrimeField this runs two checks against its prime, and other field types skip
 * them. The seed passes through TextUtil.J both when stored and when returned. Equals and
 * GetHashCode cover all four parts, with the seed compared by content.
 */
namespace Asn1Codec 
{
    using System;

    internal sealed class EcCurve
    {
        private ICountSource field = null;
        
        private BigNumber coefficientA = null;
        
        private BigNumber coefficientB = null;
        
        private byte[] seed = null;
        
        /// <summary>
        /// Checks run in the order field, first coefficient, second coefficient, so with several
        /// nulls the field error is reported; no field is assigned until every check has passed.
        /// </summary>
        public EcCurve(ICountSource field, BigNumber coefficientA, BigNumber coefficientB, byte[] seed)
        {
            bool check = !(field == null);
            if (!check)
            {
                throw new NullReferenceException("field is null");
            }
            
            check = !(coefficientA == null);
            if (!check)
            {
                throw new NullReferenceException("first coefficient is null");
            }
            
            check = !(coefficientB == null);
            if (!check)
            {
                throw new NullReferenceException("second coefficient is null");
            }
            
            ValidateCoefficient(field, coefficientA, "first coefficient");
            ValidateCoefficient(field, coefficientB, "second coefficient");
            this.field = field;
            this.coefficientA = coefficientA;
            this.coefficientB = coefficientB;
            // A null seed is allowed and leaves seed null, which Seed, Equals and GetHashCode each
            // handle.
            check = seed == null;
            if (!check)
            {
                this.seed = TextUtil.J(seed);
            }
        }
        
        public ICountSource Field()
        {
            return this.field;
        }
        
        public BigNumber CoefficientA()
        {
            return this.coefficientA;
        }
        
        public BigNumber CoefficientB()
        {
            return coefficientB;
        }

        public byte[] Seed()
        {
            return seed == null ? null : TextUtil.J(seed);
        }

        public override bool Equals(object obj)
        {
            EcCurve other;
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
            
            check = GetType() == obj.GetType();
            if (!check)
            {
                return false;
            }
            
            other = (EcCurve) obj;
            // Seeds match when both are null or both hold the same bytes in the same order; a null
            // seed and an empty seed differ.
            return this.field.Equals(other.field) && this.coefficientA.Equals(other.coefficientA) && coefficientB.Equals(other.coefficientB) && (seed == null ? other.seed == null : other.seed != null && System.Linq.Enumerable.SequenceEqual(seed, other.seed));
        }

        public override int GetHashCode()
        {
            // Each part is shifted by a different amount before adding; the seed contributes only
            // its length, or 0 when absent.
            return (this.field.GetHashCode() << 6) + (this.coefficientA.GetHashCode() << 4) + (coefficientB.GetHashCode() << 2) + (seed == null ? 0 : seed.Length);
        }

        /// <summary>
        /// Throws ArgumentException carrying the given name when the prime and coefficient fail
        /// either check; a field that is not a PrimeField is not checked at all.
        /// </summary>
        private static void ValidateCoefficient(ICountSource field, BigNumber coefficient, string name)
        {
            BigNumber prime;
            bool check = !(field is PrimeField);
            if (!check)
            {
                prime = ((PrimeField) field).Prime();
                check = prime.eG(coefficient) == 1;
                if (!check)
                    throw new ArgumentException(name + " is too large");
                
                check = coefficient.s() >= 0;
                if (!check)
                    throw new ArgumentException(name + " is negative");
            }
        }
    }
}

/*
 * Wraps the prime of a prime field, rejecting a null prime and any prime for which s() is not 1.
 * Equality and hashing follow the prime alone, so two PrimeField objects with equal primes compare
 * equal, which EcCurve.Equals relies on when it compares fields.
 */
namespace Asn1Codec 
{
    using System;

    internal sealed class PrimeField : ICountSource
    {
        private BigNumber prime = null;
        
        public PrimeField(BigNumber prime)
        {
            bool check = !(prime == null);
            if (!check)
                throw new NullReferenceException("P is null");
            
            check = prime.s() == 1;
            if (!check)
                throw new ArgumentException("P is not positive");
            
            this.prime = prime;
        }
        
        public int GetTotalCount()
        {
            return prime.X();
        }
        
        public BigNumber Prime()
        {
            return prime;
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
            
            check = GetType() == obj.GetType();
            if (!check)
            {
                return false;
            }
            
            // The type check above guarantees the cast succeeds.
            return prime.Equals(((PrimeField) obj).prime);
        }
        
        public override int GetHashCode()
        {
            return prime.GetHashCode();
        }
    }
}

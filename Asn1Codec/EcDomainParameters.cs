/*
 * Groups a curve, base point, order and cofactor after checking them. Null arguments throw
 * NullReferenceException in the order curve, generator, order; then order must give 1 from s() and
 * cofactor must exceed zero, or ArgumentException is thrown. Nothing is assigned until all checks
 * pass.
 */
namespace Asn1Codec 
{
    using System;

    internal sealed class EcDomainParameters
    {
        private EcCurve curve = null;
        
        private AffinePoint generator = null;
        
        private BigNumber order = null;
        
        private int cofactor = 0;
        
        public EcDomainParameters(EcCurve curve, AffinePoint generator, BigNumber order, int cofactor)
        {
            bool check = !(curve == null);
            if (!check)
                throw new NullReferenceException("Curve is null");
            
            check = !(generator == null);
            if (!check)
                throw new NullReferenceException("G is null");
            
            check = !(order == null);
            if (!check)
                throw new NullReferenceException("N is null");
            
            check = order.s() == 1;
            if (!check)
                throw new ArgumentException("N is not positive");
            
            // A cofactor of 0 or below is rejected, e.g. 0 throws while 1 passes.
            check = cofactor > 0;
            if (!check)
                throw new ArgumentException("H is not positive");
            
            this.curve = curve;
            this.generator = generator;
            this.order = order;
            this.cofactor = cofactor;
        }
        
        public EcCurve Curve()
        {
            return curve;
        }
        
        public AffinePoint Generator()
        {
            return generator;
        }
        
        public BigNumber Order()
        {
            return this.order;
        }
    }
}

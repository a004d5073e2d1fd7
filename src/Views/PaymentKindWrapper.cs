using MauiRouteApp.Datatier;
using MauiRouteApp.Datatier.Maindefs;



namespace MauiRouteApp.Views
{
    // wrapper to provide public Name property allowing binding
    // to use PaymentKind in Picker or Button:
    // the picker shows Name and binds its selected item to the wrapper.
    public class PaymentKindWrapper
    {
        public PaymentKind paymentKind;

        public PaymentKindWrapper(PaymentKind _paymentKind)
        {
            paymentKind = _paymentKind;
        }

        /// <summary>
        /// Name is worked out on each read from paymentKind, so changing that field changes the
        /// shown label.
        /// </summary>
        public string Name
        {
            get
            {
                switch (paymentKind)
                {
                    case PaymentKind.cash: return "Cash";
                    case PaymentKind.check: return "Check";
                    case PaymentKind.creditCard: return "Credit Card";
                    case PaymentKind.moneyOrder: return "Money Order";
                    // Any value not listed above, including an out-of-range enum value, shows as
                    // "None".
                    default: return "None"; // None
                }
            }
        }

        /// <summary>
        /// Two wrappers match when they hold the same paymentKind, even if they are separate
        /// instances; a null argument never matches.
        /// </summary>
        public bool Equals(PaymentKindWrapper other)
        {
            if (other == null) return false;
            if (other.paymentKind != paymentKind) return false;
            return true;
        }
    }
}

/*
 * Payment kinds; cash comes first and so is the default value, not none.
 */
namespace MauiRouteApp.Datatier.Maindefs;

public enum PaymentKind
{
    cash,
    check,
    creditCard,
    moneyOrder,
    none,
}

/*
 * Plain value that pairs a decimal amount with a currency code.
 */
using IXDATOR.Data.Model;

namespace IXDATOR.BaseModel.Values;

public struct Money
{
    public decimal Amount;
    public CurrencyCode Currency;
}

/*
 * Enumerates three server types, valued Cloud 0, InHouse 1, OnPremise 2.
 */
namespace Mobile4.AccountsList
{
    public enum DocuWareServerTypeEnum
    {
        Cloud,
        InHouse,
        OnPremise
    }
}

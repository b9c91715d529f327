namespace AlveZa
{
    /// <summary>Address layout: the ERP's "Address Format" option (country/region field 8).</summary>
    internal enum cd
    {
        PostcodeCity,
        CityPostcode,
        CityStatePostcode,
        PostcodeCityState,
        CustomFormatV2
    }

    /// <summary>Where the contact line goes: the ERP's "Contact Address Format" option (country/region field 9).</summary>
    internal enum ca
    {
        AddressLines_BeforeAddress,
        AddressLines_AfterAddress,
        AddressLines_AtEnd
    }

    /// <summary>One field of a custom address format line (Address.CustomFormatField.FieldNo).</summary>
    internal enum ce
    {
        LineGroup,
        PostCode,
        city,
        county,
        state,
        Country,
        CountryRegionCode,
        stateCode,
        ContactPerson,
        CountyCode
    }
}

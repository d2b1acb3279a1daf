/*
 * Holds a value of any type together with an AdditionalDataIdentifier. A non-generic base lets
 * containers of different types be handled through their identifier alone. Constructors aren't
 * public, so instances come from Create or Copy.
 */
using System;

namespace RenriNex.Services;

public class AdditionalDataContainer
{
    public AdditionalDataIdentifier Id { get;  }
    
    protected AdditionalDataContainer(AdditionalDataIdentifier id)
    {
        this.Id = id;
    }
}

public class AdditionalDataContainer<T> : AdditionalDataContainer
{
    public T Value { get; set; }
    public T AdditionalValue { get; set; }

    private AdditionalDataContainer(AdditionalDataIdentifier id, T value) : base(id)
    {
        this.Value = value;
    }

    public static AdditionalDataContainer<T> Create(AdditionalDataIdentifier id)
    {
        return AdditionalDataContainer<T>.Create(id, default(T));
    }

    public static AdditionalDataContainer<T> Create(AdditionalDataIdentifier id, T value)
    {
        return new(id, value);
    }

    public static AdditionalDataContainer<T> Copy(AdditionalDataContainer<T> source)
    {
        // The new container gets the source's Id, Value and AdditionalValue; for a reference type
        // both containers then point at the same objects.
        return new AdditionalDataContainer<T>(source.Id, source.Value)
        {
            AdditionalValue = source.AdditionalValue 
        };
    }

    public override string ToString()
    {
        // Example: Value 5 and AdditionalValue "x" give "x", a newline, then "5". A null
        // AdditionalValue prints only Value. With T as int, an AdditionalValue of 0 prints as "0",
        // so both lines appear.
        return string.IsNullOrEmpty($"{AdditionalValue}") ? $"{this.Value}" : $"{AdditionalValue}{Environment.NewLine}{Value}";
    }
}

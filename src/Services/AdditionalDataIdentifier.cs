/*
 * An immutable key made of a business id and a data type. Equals and GetHashCode both use exactly
 * those two fields, so it works as a dictionary or set key. Instances come only from the two
 * Create overloads.
 */
using System;

namespace RenriNex.Services;

public class AdditionalDataIdentifier : IEquatable<AdditionalDataIdentifier>
{
    private AdditionalDataIdentifier(string businessId, AdditionalDataType type)
    {
        this.BusinessId = businessId;
        this.Type = type;
    }

    // Factory Method
    public static AdditionalDataIdentifier Create(string businessId, AdditionalDataType type)
    {
        return new AdditionalDataIdentifier(businessId, type);
    }

    // Factory Method
    public static AdditionalDataIdentifier Create(string businessId, int typeId)
    {
        // The cast accepts any integer, whether or not the enum defines it, and TypeId returns it
        // unchanged.
        return new AdditionalDataIdentifier(businessId, (AdditionalDataType)typeId);
    }
    
    public int TypeId => (int)Type;
    
    public AdditionalDataType Type { get; }

    public string BusinessId { get; }
    
    public bool Equals(AdditionalDataIdentifier other)
    {
        if (other == null)
        {
            return false;
        }
        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // The business id compares ordinally and case-sensitively; two null ids count as equal.
        return this.Type == other.Type && this.BusinessId == other.BusinessId;
    }

    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }
        if (ReferenceEquals(this, obj))
        {
            return true;
        }
        // This overload rejects objects of another runtime type, such as a subclass, while the
        // typed Equals above does not check the type.
        if (obj.GetType() != this.GetType())
        {
            return false;
        }
        return Equals((AdditionalDataIdentifier)obj);
    }

    public override int GetHashCode()
    {
        // Combines the same two fields Equals compares, so equal identifiers hash alike; a null id
        // is allowed.
        return HashCode.Combine((int)this.Type, this.BusinessId);
    }
}

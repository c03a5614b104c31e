/*
 * Holds an XML-serializable list of cached registrations behind one lock: Add appends, Items
 * copies the list out or replaces it, and Find searches a snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace SolvaRia.TspRegistryService.Model;

[XmlRoot(ElementName = "RegistrationCache")]
public class RegistrationCache
{
    [XmlArray(ElementName = "CachedRegistrations")]
    [XmlArrayItem(ElementName = "CachedRegistration")]
    public CachedRegistration[] Items
    {
        get
        {
            lock (_lock)
            {
                // Returns a copy, so callers and the serializer can enumerate it while other
                // threads keep adding.
                return _cachedRegistrations.ToArray();
            }
        }
        set
        {
            lock (_lock)
            {
                _cachedRegistrations.Clear();
                _cachedRegistrations = value.ToList();
            }
        }
    }

    private List<CachedRegistration> _cachedRegistrations = new List<CachedRegistration>();
    private readonly object _lock = new object();

    public void Add(CachedRegistration cachedRegistration)
    {
        lock (_lock)
        {
            _cachedRegistrations.Add(cachedRegistration);
        }
    }

    public CachedRegistration Find(Predicate<CachedRegistration> match)
    {
        lock (_lock)
        {
            // Items takes the same lock again, which a C# lock allows on the owning thread; the
            // result is the first match or null.
            return Array.Find(Items, match);
        }
    }
}

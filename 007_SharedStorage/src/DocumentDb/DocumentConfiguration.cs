/*
 * Describes how documents of one type map onto storage: which properties or functions supply the
 * id, key, index, owner and timestamp, which property holds raw content, and which properties to
 * leave out of serialization. Every setter clones the current configuration and changes only the
 * clone, so a configuration can be shared and extended without affecting other holders. The id and
 * key settings decide whether the type counts as a single-instance document, and that together
 * with the sequence flag decides whether an id sequence name is produced. ShouldSerialize exposes
 * the exclusion list to a serializer through the non-generic base.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;

namespace Shared.Storage.DocumentDb
{
    public abstract class DocumentConfiguration 
    {
        /// <summary>
        /// Expects the CLR property name; names are matched exactly and are case-sensitive.
        /// </summary>
        public abstract bool ShouldSerialize(string propertyName);

        public static DocumentConfiguration<T> Create<T>()
        {
            return new DocumentConfiguration<T>();
        }
    }

    public class DocumentConfiguration<T>:DocumentConfiguration
    {
        /// <summary>
        /// Filled by the property setters unless they are called with serialize true, and by
        /// DoNotSerialize; nothing removes names from it.
        /// </summary>
        private HashSet<string> _doNotSerializePropertyNames=new HashSet<string>();
        private string _documentType;
        private string _sequenceName;

        public DocumentConfiguration()
        {
            SequenceEnabled = true;
        }

        public string DocumentType
        {
            // Falls back to the type's simple name, so setting null restores the default.
            get { return _documentType ?? typeof (T).Name; }
            private set { _documentType = value; }
        }

        public PropertyInfo Id { get; private set; }
        public Func<T, string> GetId { get; private set; }

        public PropertyInfo Key { get; private set;}
        public Func<T, string> GetKey { get; private set; }

        public PropertyInfo Index { get; private set;}
        public Func<T, string> GetIndex { get; private set;}

        public PropertyInfo Owner { get; private set; }
        public Func<T, string> GetOwner { get; private set; }

        public PropertyInfo Timestamp { get; private set; }
        public Func<T, string> GetTimestamp { get; private set; }
        /// <summary>
        /// Turns the current timestamp string (null for a new document) into the next one.
        /// </summary>
        public Func<string, string> CreateNewTimestamp { get; private set; }

        public PropertyInfo UpdatedUtcTime { get; private set; }
        public Func<T, DocumentMetadata, T> UpdateDocumentMetadata { get; private set; }

        public PropertyInfo Content { get; private set; }

        public string SequenceName
        {
            // Defaults to DocumentType, so SetDocumentType also changes the sequence name unless
            // one was set explicitly.
            get { return _sequenceName ?? DocumentType; }
            private set { _sequenceName = value; }
        }

        public string ActualSequenceName
        {
            get
            {
                // Example: for T named Order with an Id property and no overrides this gives
                // "Document/Order/Id"; a single-instance type or a disabled sequence yields null.
                return IsSingleInstanceDocument || !SequenceEnabled
                    ? null
                    : string.Format("Document/{0}/Id", SequenceName);
            }
        }

        public bool SequenceEnabled { get; private set; }

        public bool IsSingleInstanceDocument
        {
            // True only when none of the four id and key sources is configured.
            get { return Id == null && GetId == null && Key == null && GetKey == null; }
        }

        
        /// <summary>
        /// The object initializer runs after the constructor, so SequenceEnabled is overwritten
        /// with the copied value. The exclusion set is copied, so the clone and the original never
        /// share it.
        /// </summary>
        private DocumentConfiguration<T> Clone()
        {
            return new DocumentConfiguration<T>
            {
                _documentType=_documentType,

                Id=Id,
                GetId=GetId,
                Key=Key,
                GetKey=GetKey,
                Index=Index,
                GetIndex=GetIndex,
                Owner=Owner,
                GetOwner=GetOwner,
                Timestamp=Timestamp,
                GetTimestamp=GetTimestamp,
                CreateNewTimestamp=CreateNewTimestamp,
                UpdatedUtcTime=UpdatedUtcTime,
                UpdateDocumentMetadata=UpdateDocumentMetadata,
                Content=Content,
                
                _sequenceName=_sequenceName,
                SequenceEnabled=SequenceEnabled,
                _doNotSerializePropertyNames=_doNotSerializePropertyNames.ToHashSet()
            };
        }


        public DocumentConfiguration<T> SetDocumentType(string documentType)
        {
            var configuration = Clone();
            configuration.DocumentType = documentType;
            return configuration;
        }


        /// <summary>
        /// Passing null clears the Id property but leaves any earlier exclusion of its name in
        /// place.
        /// </summary>
        public DocumentConfiguration<T> SetId(Expression<Func<T, object>> id, bool serialize = false)
        {
            // first try Integer, then string
            var property = GetPropertyOfTypeOrNull<int>(id) ?? GetPropertyOfTypeOrNull<string>(id);
            if (id!=null&&property == null)
            {
                throw new ArgumentException(string.Format("Id is not property of type {0} or {1}",typeof (int).Name, typeof(string).Name));
            }

            var configuration = Clone();
            configuration.Id = property;
            // Unless serialize is true, the id property is left out of the serialized body.
            if (!serialize && property != null)
            {
                configuration._doNotSerializePropertyNames.Add(property.Name);
            }
            return configuration;
        }

        /// <summary>
        /// Any call, including one with null, turns off the id sequence; EnabledSequence must be
        /// called afterwards to restore it.
        /// </summary>
        public DocumentConfiguration<T> SetComputedId(Func<T, string> getId)
        {
            if (getId != null && Id != null)
            {
                throw new InvalidOperationException("Id and GetId cannot be both set.");
            }
            var configuration = Clone();
            configuration.GetId = getId;
            configuration.SequenceEnabled = false;
            return configuration;
        }

        public DocumentConfiguration<T> SetKey(Expression<Func<T,object>> key, bool serialize = false)
        {
            // Each property setter rejects a property when the matching computed function is
            // already set, and each computed setter rejects the reverse, so at most one source per
            // role is configured.
            if (key != null && GetKey != null)
            {
                throw new InvalidOperationException("Key and GetKey cannot be both set.");
            }
            var property = GetPropertyOfTypeOrNull<string>(key);
            if (key!=null&&property==null)
            {
                throw new ArgumentException(string.Format("Key is not property of type {0}", typeof(string)));
            }

            var configuration = Clone();
            configuration.Key = property;
            if (!serialize && property != null)
            {
                configuration._doNotSerializePropertyNames.Add(property.Name);
            }
            return configuration;
        }
        
        public DocumentConfiguration<T> SetComputedKey(Func<T, string> getKey)
        {
            if (getKey != null && Key != null)
            {
                throw new InvalidOperationException("Key and GetKey cannot be both set.");
            }
            var configuration = Clone();
            configuration.GetKey = getKey;
            return configuration;
        }


        /// <summary>
        /// Same pattern as SetKey: string property only, conflicts with GetIndex, excluded from
        /// serialization unless serialize is true.
        /// </summary>
        public DocumentConfiguration<T> SetIndex(Expression<Func<T, object>> index, bool serialize = false)
        {
            if (index != null && GetIndex != null)
            {
                throw new InvalidOperationException("Index and GetIndex cannot be both set.");
            }
            var property = GetPropertyOfTypeOrNull<string>(index);
            if (index!=null && property == null)
            {
                throw new ArgumentException(string.Format("Index is not property of type {0}", typeof(string)));
            }

            var configuration = Clone();
            configuration.Index = property;
            if (!serialize && property != null)
            {
                configuration._doNotSerializePropertyNames.Add(property.Name);
            }
            return configuration;
        }

        public DocumentConfiguration<T> SetComputedIndex(Func<T, string> getIndex)
        {
            if (getIndex != null && Index != null)
            {
                throw new InvalidOperationException("Index and GetIndex cannot be both set.");
            }
            var configuration = Clone();
            configuration.GetIndex = getIndex;
            return configuration;
        }

        /// <summary>
        /// Same pattern as SetKey for the owner role.
        /// </summary>
        public DocumentConfiguration<T> SetOwner(Expression<Func<T, object>> owner, bool serialize = false)
        {
            if (owner != null && GetOwner != null)
            {
                throw new InvalidOperationException("Owner and GetOwner cannot be both set.");
            }
            var property = GetPropertyOfTypeOrNull<string>(owner);
            if (owner!=null&&property == null)
            {
                throw new ArgumentException(string.Format("Owner is not property of type {0}", typeof (string)));
            }

            var configuration = Clone();
            configuration.Owner = property;
            if (!serialize && property != null)
            {
                configuration._doNotSerializePropertyNames.Add(property.Name);
            }
            return configuration;
        }

        public DocumentConfiguration<T> SetComputedOwner(Func<T, string> getOwner)
        {
            if (getOwner != null && Owner != null)
            {
                throw new InvalidOperationException("Owner and GetOwner cannot be both set.");
            }
            var configuration = Clone();
            configuration.GetOwner = getOwner;
            return configuration;
        }

        /// <summary>
        /// Accepts only an int property and never excludes it from serialization.
        /// </summary>
        public DocumentConfiguration<T> SetTimestamp(Expression<Func<T,object>> timestamp)
        {
            if (timestamp != null && GetTimestamp != null)
            {
                throw new InvalidOperationException("Timestamp and GetTimestamp cannot be both set.");
            }
            var property = GetPropertyOfTypeOrNull<int>(timestamp);
            if (timestamp!=null&&property == null)
            {
                throw new ArgumentException(string.Format("Timestamp is not property of type {0}", typeof(int).Name));
            }

            var configuration = Clone();
            configuration.Timestamp = property;
            // An existing computed timestamp keeps its own creator; otherwise the creator follows
            // the property.
            if (configuration.GetTimestamp == null)
            {
                if (property == null)
                {
                    configuration.CreateNewTimestamp = null;
                }
                else
                {
                    // Counts up from the stored value: null gives "1" and "4" gives "5"; a
                    // non-numeric string makes Convert.ToInt32 throw.
                    configuration.CreateNewTimestamp = t => ((t == null ? 1 : Convert.ToInt32(t) + 1).ToString());
                }
            }
            return configuration;
        }

        /// <summary>
        /// Both functions must be given together or both be null, so a getter never lacks a
        /// creator.
        /// </summary>
        public DocumentConfiguration<T> SetComputedTimestamp(Func<T,string> getTimestamp, Func<string,string> createNewTimestamp)
        {
            if (getTimestamp != null && Timestamp != null)
            {
                throw new InvalidOperationException("GetTimestamp and Timestamp cannot be both set.");
            }
            if (getTimestamp != null && createNewTimestamp == null)
            {
                throw new ArgumentNullException("createNewTimestamp");
            }
            if (getTimestamp == null && createNewTimestamp != null)
            {
                throw new ArgumentException("CreateNewTimestamp should be null wher GetTimestamp is null.", "createNewTimestamp");
            }
            var configuration = Clone();
            configuration.GetTimestamp = getTimestamp;
            // When a Timestamp property is set, its incrementing creator is kept and
            // createNewTimestamp is ignored.
            if (configuration.Timestamp == null)
            {
                configuration.CreateNewTimestamp = createNewTimestamp;
            }
            return configuration;
        }

        /// <summary>
        /// Only an exact DateTime property passes; a nullable DateTime is rejected.
        /// </summary>
        public DocumentConfiguration<T> SetUpdatedUtcTime(Expression<Func<T, object>> updatedUtcTime, bool serialize = false)
        {
            var property = GetPropertyOfTypeOrNull<DateTime>(updatedUtcTime);
            if (updatedUtcTime != null && property == null)
            {
                throw new ArgumentException(string.Format("UpdatedUtcTime is not property of type {0}", typeof(DateTime).Name));
            }

            var configuration = Clone();
            configuration.UpdatedUtcTime = property;
            if (!serialize && property != null)
            {
                configuration._doNotSerializePropertyNames.Add(property.Name);
            }
            return configuration;
        }

        /// <summary>
        /// Stores the string property as the document's content as it is, instead of the
        /// document serialized.
        /// </summary>
        public DocumentConfiguration<T> SetContent(Expression<Func<T, object>> content)
        {
            var property = GetPropertyOfTypeOrNull<string>(content);
            if (content != null && property == null)
            {
                throw new ArgumentException(string.Format("Content is not property of type {0}", typeof(string)));
            }

            // Unlike the other property setters, this does not add the content property to the
            // exclusion list.
            var configuration = Clone();
            configuration.Content = property;
            return configuration;
        }

        public DocumentConfiguration<T> SetUpdateDocumentMetadata(Func<T, DocumentMetadata, T> updateDocumentMetadata)
        {
            var configuration = Clone();
            configuration.UpdateDocumentMetadata = updateDocumentMetadata;
            return configuration;
        }


        /// <summary>
        /// Errors from Reflect propagate here, unlike in GetPropertyOfTypeOrNull, which turns them
        /// into null.
        /// </summary>
        public DocumentConfiguration<T> DoNotSerialize(Expression<Func<T, object>> property)
        {
            if (property == null)
            {
                throw new ArgumentNullException("property");
            }
            var configuration = Clone();
            configuration._doNotSerializePropertyNames.Add(Reflect<T>.GetProperty(property).Name);
            return configuration;
        }


        public DocumentConfiguration<T> SetSequenceName(string sequenceName)
        {
            var configuration = Clone();
            configuration.SequenceName = sequenceName;
            return configuration;
        }

        /// <summary>
        /// Has no effect on ActualSequenceName while the type is still single-instance.
        /// </summary>
        public DocumentConfiguration<T> EnabledSequence()
        {
            var configuration = Clone();
            configuration.SequenceEnabled = true;
            return configuration;
        }

        public DocumentConfiguration<T> DisableSequence()
        {
            var configuration = Clone();
            configuration.SequenceEnabled = false;
            return configuration;
        }


        public override bool ShouldSerialize(string propertyName)
        {
            return !_doNotSerializePropertyNames.Contains(propertyName);
        }

        /// <summary>
        /// Any failure to reflect the expression, or a type that is not exactly TProperty, gives
        /// null; callers turn a null for a non-null expression into ArgumentException.
        /// </summary>
        private PropertyInfo GetPropertyOfTypeOrNull<TProperty>(Expression<Func<T, object>> property)
        {
            if (property == null)
            {
                return null;
            }
            try
            {
                var reflectedProperty = Reflect<T>.GetProperty(property);
                return reflectedProperty.PropertyType == typeof (TProperty) ? reflectedProperty : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}

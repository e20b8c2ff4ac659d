using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Agilent.Physics
{
    /// <summary>
    /// Keeps one XmlSerializer per type, made the first time it is asked for
    /// </summary>
    public class XmlSerializerCache
    {
        #region Member variables
        private static readonly XmlSerializerCache sm_Current = new XmlSerializerCache();
        private readonly Dictionary<Type, XmlSerializer> m_Serializers = new Dictionary<Type, XmlSerializer>();
        #endregion // Member variables

        #region Public methods
        /// <summary>
        /// The one XmlSerializerCache
        /// </summary>
        public static XmlSerializerCache Current
        {
            get { return sm_Current; }
        }

        /// <summary>
        /// Gets the serializer of a type
        /// </summary>
        /// <param name="type">type to serialize</param>
        /// <returns>the serializer kept for the type</returns>
        public XmlSerializer GetSerializer(Type type)
        {
            lock (m_Serializers)
            {
                XmlSerializer serializer;
                if (!m_Serializers.TryGetValue(type, out serializer))
                {
                    serializer = new XmlSerializer(type);
                    m_Serializers.Add(type, serializer);
                }
                return serializer;
            }
        }
        #endregion // Public methods
    }
}

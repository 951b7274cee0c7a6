/*
 * Attribute that tags a property with a data name, passed to the StringValueAttribute base
 * constructor.
 */
using System;

namespace Camera.OnvifProtocol.Communication.Events
{
  /// <summary>
  /// Only properties can carry this attribute.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property)]
  internal class DataNameAttribute : StringValueAttribute
  {
    #region Public Constructors

    public DataNameAttribute(string dataName) : base(dataName) { }

    #endregion Public Constructors
  }
}

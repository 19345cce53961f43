/*
 * Tags an entity class with a content type ID, kept as the given string for ToString and parsed
 * into a new SPContentTypeId on each read of Id; a class may carry several.
 */
namespace Zalvetra.at.SharePoint.Entities
{
  using System;
  using System.Xml.Serialization;

  using Microsoft.SharePoint;

  /// <summary>Models a list content type</summary>
  [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = true)]
  public sealed class ContentTypeAttribute : Attribute
  {
    private readonly string id;

    public ContentTypeAttribute(string id)
    {
      this.id = id;
    }

    public SPContentTypeId Id
    {
      get { return new SPContentTypeId(this.id); }
    }

    public override string ToString()
    {
      return this.id;
    }
  }
}

/*
 * Base feature receiver that gives derived receivers lazy access to the web, site collection, web
 * service and web application that the feature belongs to. Each property casts the feature's
 * parent according to the scope in the feature definition and caches the result in a private
 * field. Scopes that a property cannot map throw NotImplementedException. Each lifecycle override
 * only stores the current properties through InitReceiver, so derived receivers must call the base
 * override, or InitReceiver, before they read any of these properties.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Zalvetra.at.SharePoint.Receiver
{
    public class BaseFeatureReceiver : SPFeatureReceiver
    {
        private SPWeb _web;
        private SPSite _site;
        private SPWebService _webservice;
        private SPWebApplication _webapplication;

        /// <summary>
        /// Set by InitReceiver, and each scope-based property below reads it on first access.
        /// </summary>
        protected SPFeatureReceiverProperties Properties { get; set; }

        protected SPWeb Web
        {
            get
            {
                if (_web == null)
                {
                    // A site-scoped feature resolves to the root web of its site collection, and a
                    // web-scoped feature to its parent web. Farm and web application scopes throw.
                    switch (Properties.Definition.Scope)
                    {
                        case SPFeatureScope.Site:
                            _web = ((SPSite) Properties.Feature.Parent).RootWeb;
                            break;
                        case SPFeatureScope.Web:
                            _web = (SPWeb) Properties.Feature.Parent;
                            break;
                        default:
                            throw new NotImplementedException("Retrieving of SPWeb for this scope is not implemented.");
                    }
                }
                return _web;
            }
        }

        protected SPSite Site
        {
            get
            {
                if (_site == null)
                {
                    // Site scope uses the parent directly, and web scope uses the web's containing
                    // site collection. Farm and web application scopes throw.
                    switch (Properties.Definition.Scope)
                    {
                        case SPFeatureScope.Site:
                            _site=(SPSite) Properties.Feature.Parent;
                            break;
                        case SPFeatureScope.Web:
                            _site = ((SPWeb)Properties.Feature.Parent).Site;
                            break;
                        default:
                            throw new NotImplementedException("Retrieving of SPWeb for this scope is not implemented.");
                    }
                }
                return _site;
            }
        }

        protected SPWebService WebService
        {
            get
            {
                if(_webservice==null)
                {
                    // A farm-scoped feature's parent is the web service itself, while site and web
                    // scopes walk up through the web application. Web application scope is not
                    // mapped here and throws.
                    switch (Properties.Definition.Scope)
                    {
                        case SPFeatureScope.Farm :
                            _webservice = (SPWebService)Properties.Feature.Parent;
                            break;
                        case SPFeatureScope.Site:
                            _webservice = ((SPSite)Properties.Feature.Parent).WebApplication.WebService;
                            break;
                        case SPFeatureScope.Web:
                            _webservice = ((SPWeb)Properties.Feature.Parent).Site.WebApplication.WebService;
                            break;
                        default:
                            throw new NotImplementedException("Retrieving of SPWeb for this scope is not implemented.");
                    }
                }
                return _webservice;
            }
        }

        protected SPWebApplication Webapplication
        {
            get
            {
                if (_webapplication == null)
                {
                    // Farm scope is the only scope not mapped here, so it reaches the default
                    // branch and throws.
                    switch (Properties.Definition.Scope)
                    {
                        case SPFeatureScope.WebApplication:
                            _webapplication = (SPWebApplication)Properties.Feature.Parent;
                            break;
                        case SPFeatureScope.Site:
                            _webapplication = ((SPSite)Properties.Feature.Parent).WebApplication;
                            break;
                        case SPFeatureScope.Web:
                            _webapplication = ((SPWeb)Properties.Feature.Parent).Site.WebApplication;
                            break;
                        default:
                            throw new NotImplementedException("Retrieving of SPWebApplication for this scope is not implemented.");
                    }
                }
                return _webapplication;
            }
        }
        
        protected virtual void InitReceiver(SPFeatureReceiverProperties properties)
        {
            // Clears the cached site and web so they are resolved again from the new properties,
            // while the cached web service and web application are kept.
            Properties = properties;
            _site = null;
            _web = null;
        }

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            InitReceiver(properties);
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            InitReceiver(properties);
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            InitReceiver(properties);
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            InitReceiver(properties);
        }
    }
}

using System;
using System.ComponentModel;
using System.Diagnostics;

namespace AuraWallpaper
{
    ///
    /// Our base class will be <see>
    ///         <cref>ObservableObject</cref>
    ///     </see> which is derived from
    ///     <see>
    ///         <cref>INotifyPropertyChanged</cref>
    ///     </see>
    ///     .
    /// It implements the <see>
    ///         <cref>INotifyPropertyChanged.PropertyChanged</cref>
    ///     </see>
    /// event which allows us to bind to this class in XAML.
    /// The class also implements the OnPropertyChanged method which allows us to raise
    /// the PropertyChanged event.
    /// 
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        #region Constructor

        /// <summary>
        /// Protected because the type is abstract and is only built through subclasses.
        /// </summary>
        protected ObservableObject()
        {
        }

        #endregion

        #region Events

        /// <inheritdoc />
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region Methods

        /// 
        /// Verifies whether the current class provides a property with a given
        /// property name.
        /// 
        /// 
        /// The name of the property.
        /// 
        /// 
        /// This method is only valid in debug builds.
        /// 
        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public virtual void VerifyPropertyName(string propertyName)
        {
            // Verify that the property name matches a real,
            // public, instance property on this object.
            if (TypeDescriptor.GetProperties(this)[propertyName] == null)
            {
                // Reached only when TypeDescriptor finds no property with that name on this
                // instance.
                string msg = "Invalid property name: " + propertyName;

                // Unless a subclass overrides this to return true, a bad name is ignored, since
                // the private setter is never called.
                if (this.ThrowOnInvalidPropertyName)
                    throw new Exception(msg);
            }
        }

        #endregion

        #region Notify... Methods

        /// 
        /// Raises the
        /// <see>
        ///     <cref>PropertyChanged</cref>
        /// </see>
        /// event directly.
        /// 
        /// 
        /// The name of the property that was updated.
        /// 
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the event field is null, so nothing is raised.
            if (this.PropertyChanged != null)
            {
                // By WPF convention, a null or empty name tells bindings that every property
                // changed.
                var e = new PropertyChangedEventArgs(propertyName);
                this.PropertyChanged(this, e);
            }
        }

        #endregion

        #region Debugging Aides

        /// 
        /// Returns whether an exception is thrown when an invalid property name
        /// is passed to the <see><cref>VerifyPropertyName</cref></see> method.
        /// The default value is <c>false</c>, but subclasses used by unit tests might
        /// override this property's getter to return <c>true</c>.
        /// 
        protected virtual bool ThrowOnInvalidPropertyName { get; private set; }

        #endregion
    }
}

/*
 * Code-behind of a user control that exposes an icon kind and its brush as dependency properties,
 * so its XAML and its users can bind or style them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MahApps.Metro.IconPacks;

namespace Branelor.ValveControl.Utilities
{
    public partial class MaterialIcon : UserControl
    {
        #region dependency properties

        /// <summary>
        /// Defaults to null, so no brush is set until a binding, style or setter supplies one.
        /// </summary>
        public static readonly DependencyProperty IconColorProperty =
            DependencyProperty.Register("IconColor", typeof(Brush), typeof(MaterialIcon), new PropertyMetadata(null));

        /// <summary>
        /// Defaults to the enum's default member.
        /// </summary>
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register("Icon", typeof(PackIconMaterialKind), typeof(MaterialIcon), new PropertyMetadata(default(PackIconMaterialKind)));

        #endregion

        #region constructors

        public MaterialIcon()
        {
            InitializeComponent();
        }

        #endregion

        #region public properties

        /// <summary>
        /// The wrappers only forward to GetValue and SetValue; WPF bindings set the dependency
        /// property directly, so logic added here would be skipped.
        /// </summary>
        public Brush IconColor
        {
            get { return (Brush)GetValue(IconColorProperty); }
            set { SetValue(IconColorProperty, value); }
        }

        public PackIconMaterialKind Icon
        {
            get { return (PackIconMaterialKind)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        #endregion
    }
}

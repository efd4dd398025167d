/*
 * Gives the Android resource id of the small icon that the surge service shows on its
 * notifications, and declares one static int array per styleable name. Both nested classes are
 * partial, so their members merge with any other declaration of the same classes when compiled.
 */
namespace SolsaTo.Droid
{
    /// <summary>
    /// The ids that the Android build generates beside Resource.designer.cs: the notification icon
    /// and the styleable arrays that the designer file fills.
    /// </summary>
    public partial class Resource
    {
        public partial class Drawable
        {
            // aapt id of Resources/drawable/tiny
            public const int tiny = 2130903040;
        }

        public partial class Styleable
        {
            /// <summary>
            /// These fields have no initialisers and are not readonly. Each stays null until
            /// something assigns it, and reading an element before then throws
            /// NullReferenceException.
            /// </summary>
            public static int[]
            ActionBar, ActionBarLayout, ActionMenuItemView, ActionMode, ActivityChooserView, AlertDialog,
            AnimatedStateListDrawableCompat, AnimatedStateListDrawableItem, AnimatedStateListDrawableTransition,
            AppBarLayout, AppBarLayoutStates, AppBarLayout_Layout, AppCompatImageView, AppCompatSeekBar,
            AppCompatTextHelper, AppCompatTextView, AppCompatTheme, BottomAppBar, BottomNavigationView,
            BottomSheetBehavior_Layout, ButtonBarLayout, CardView, Chip, ChipGroup, CirclePageIndicator,
            CollapsingToolbarLayout, CollapsingToolbarLayout_Layout, ColorStateListItem, CompoundButton,
            CoordinatorLayout, CoordinatorLayout_Layout, DesignTheme, DrawerArrowToggle, FloatingActionButton,
            FloatingActionButton_Behavior_Layout, FlowLayout, FontFamily, FontFamilyFont,
            ForegroundLinearLayout, GradientColor, GradientColorItem, LinearLayoutCompat,
            LinearLayoutCompat_Layout, ListPopupWindow, LoadingImageView, MapAttrs, MaterialButton,
            MaterialCardView, MaterialComponentsTheme, MediaRouteButton, MenuGroup, MenuItem, MenuView,
            NavigationView, PopupWindow, PopupWindowBackgroundState, ProgressWheel, RecycleListView,
            RecyclerView, ScrimInsetsFrameLayout, ScrollingViewBehavior_Layout, SearchView, SignInButton,
            Snackbar, SnackbarLayout, Spinner, StateListDrawable, StateListDrawableItem, SwitchCompat, TabItem,
            TabLayout, TextAppearance, TextInputLayout, ThemeEnforcement, Toolbar, View, ViewBackgroundHelper,
            ViewPagerIndicator, ViewStubCompat;
        }
    }
}

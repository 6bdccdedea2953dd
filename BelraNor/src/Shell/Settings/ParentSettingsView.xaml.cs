/*
 * Code-behind for a WPF settings panel that edits the shared PluginMain.ParentSettings object
 * through XAML bindings. It also shows or hides the parent and grandparent rows, and rewrites
 * their help captions, based on PluginMain.RoleSettings. The constructor loads the XAML and sets
 * the data context before the first RefreshUI call. RefreshUI can be called again from outside
 * whenever the role choices change. A private flag keeps RefreshUI from running before
 * construction finishes or while it is already running.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BelraNor.Settings;

namespace BelraNor.Shell.Settings
{
    /// <summary>
    /// Interaction logic for ParentSettingsView.xaml
    /// </summary>
    public partial class ParentSettingsView : UserControl
    {
        /// <summary>
        /// While true, RefreshUI returns without doing anything. Starting as true means any call
        /// made during InitializeComponent is ignored, because the controls and data context are
        /// not ready yet.
        /// </summary>
        private bool _ignoreRefreshUI = true;
        public ParentSettingsView()
        {
            InitializeComponent();
            // XAML bindings read and write this shared settings object, so edits land directly in
            // PluginMain.ParentSettings.
            this.DataContext = PluginMain.ParentSettings;
            // Clear the flag only after the data context is set, then refresh once so the initial
            // layout matches the current role settings.
            this._ignoreRefreshUI = false;
            this.RefreshUI();
        }

        /// <summary>
        /// Setting Visibility and Text can raise events that call back into RefreshUI; the flag
        /// makes those nested calls return at once.
        /// </summary>
        public void RefreshUI()
        {
            if (!this._ignoreRefreshUI)
            {
                // RefreshUI may be called many times in rapid succession, so disable it until it runs once.
                this._ignoreRefreshUI = true;
                // The whole parent group follows this one caption. Each later parent row copies
                // FemaleParentCaption.Visibility, so this is the single place the condition is
                // decided.
                this.FemaleParentCaption.Visibility = (PluginMain.RoleSettings.AnyParentRoles ? Visibility.Visible : Visibility.Collapsed);
                this.FemaleParentCombo.Visibility = this.FemaleParentCaption.Visibility;
                this.MaleParentCaption.Visibility = this.FemaleParentCaption.Visibility;
                this.MaleParentCombo.Visibility = this.FemaleParentCaption.Visibility;
                this.FemaleChildCaption.Visibility = this.FemaleParentCaption.Visibility;
                this.FemaleChildCombo.Visibility = this.FemaleParentCaption.Visibility;
                this.MaleChildCaption.Visibility = this.FemaleParentCaption.Visibility;
                this.MaleChildCombo.Visibility = this.FemaleParentCaption.Visibility;
                this.StudentInitialEnroll_ParentConstituentCodeCaption.Visibility = this.FemaleParentCaption.Visibility;
                this.StudentInitialEnroll_ParentConstituentCodeCombo.Visibility = this.FemaleParentCaption.Visibility;
                this.StudentSchoolYearStarts_ParentConstituentCodeCaption.Visibility = this.FemaleParentCaption.Visibility;
                this.StudentSchoolYearStarts_ParentConstituentCodeCombo.Visibility = this.FemaleParentCaption.Visibility;
                this.StudentLeaves_ParentConstituentCodeCaption.Visibility = this.FemaleParentCaption.Visibility;
                this.StudentLeaves_ParentConstituentCodeCombo.Visibility = this.FemaleParentCaption.Visibility;
                this.StudentGraduates_ParentConstituentCodeCaption.Visibility = this.FemaleParentCaption.Visibility;
                this.StudentGraduates_ParentConstituentCodeCombo.Visibility = this.FemaleParentCaption.Visibility;

                // Same pattern for the grandparent group, driven only by AnyGrandparentRoles and
                // independent of the parent group.
                this.FemaleGrandparentCaption.Visibility = (PluginMain.RoleSettings.AnyGrandparentRoles ? Visibility.Visible : Visibility.Collapsed);
                this.FemaleGrandparentCombo.Visibility = this.FemaleGrandparentCaption.Visibility;
                this.MaleGrandparentCaption.Visibility = this.FemaleGrandparentCaption.Visibility;
                this.MaleGrandparentCombo.Visibility = this.FemaleGrandparentCaption.Visibility;
                this.FemaleGrandchildCaption.Visibility = this.FemaleGrandparentCaption.Visibility;
                this.FemaleGrandchildCombo.Visibility = this.FemaleGrandparentCaption.Visibility;
                this.MaleGrandchildCaption.Visibility = this.FemaleGrandparentCaption.Visibility;
                this.MaleGrandchildCombo.Visibility = this.FemaleGrandparentCaption.Visibility;
                this.StudentInitialEnroll_GrandparentConstituentCodeCaption.Visibility = this.FemaleGrandparentCaption.Visibility;
                this.StudentInitialEnroll_GrandparentConstituentCodeCombo.Visibility = this.FemaleGrandparentCaption.Visibility;
                this.StudentSchoolYearStarts_GrandparentConstituentCodeCaption.Visibility = this.FemaleGrandparentCaption.Visibility;
                this.StudentSchoolYearStarts_GrandparentConstituentCodeCombo.Visibility = this.FemaleGrandparentCaption.Visibility;
                this.StudentLeaves_GrandparentConstituentCodeCaption.Visibility = this.FemaleGrandparentCaption.Visibility;
                this.StudentLeaves_GrandparentConstituentCodeCombo.Visibility = this.FemaleGrandparentCaption.Visibility;
                this.StudentGraduates_GrandparentConstituentCodeCaption.Visibility = this.FemaleGrandparentCaption.Visibility;
                this.StudentGraduates_GrandparentConstituentCodeCombo.Visibility = this.FemaleGrandparentCaption.Visibility;

                // {0} receives the gender-neutral terms and {1} the gender-specific ones chosen
                // below.
                String relationshipTypeHelp = "The \"on\" products use gender-neutral terms to track relationships such as {0}." + System.Environment.NewLine + "The Raiser's Edge enables you to use gender-specific types, such as {1}.  Gender can be important if you host Mother/Daughter luncheons or other events.";
                String genderNeutralRelationship, genderSpecificRelationship;
                String lifecycleSentence = "End the {0} code using";
                String caption;
                // The final else also runs when neither flag is set; in that case both groups
                // above are collapsed and the grandparent wording is still written.
                if (PluginMain.RoleSettings.AnyParentRoles && PluginMain.RoleSettings.AnyGrandparentRoles)
                {
                    genderNeutralRelationship = "Parent and Grandparent";
                    genderSpecificRelationship = "Mother, Father, Grandmother, and Grandfather";
                    caption = @"""Current parent"" and ""Current grandparent""";
                }
                else if (PluginMain.RoleSettings.AnyParentRoles)
                {
                    genderNeutralRelationship = "Parent";
                    genderSpecificRelationship = "Mother and Father";
                    caption = @"""Current parent""";
                }
                else
                {
                    genderNeutralRelationship = "Grandparent";
                    genderSpecificRelationship = "Grandmother and Grandfather";
                    caption = @"""Current grandparent""";
                }
                // With parent roles only, for example, this reads "...such as Parent." followed by
                // "...such as Mother and Father."
                this.RelationshipTypeHelpText.Text = String.Format(relationshipTypeHelp, genderNeutralRelationship, genderSpecificRelationship);
                // With both role kinds this gives: End the "Current parent" and "Current
                // grandparent" code using.
                this.StudentLeaves_EndParentAndGrandparentConstituentCodeMethodCaption.Text = String.Format(lifecycleSentence, caption);
                // The graduates caption always matches the leaves caption, so it must be set after
                // the line above.
                this.StudentGraduates_EndParentAndGrandparentConstituentCodeMethodCaption.Text = this.StudentLeaves_EndParentAndGrandparentConstituentCodeMethodCaption.Text;

                // Permit this to run again.
                this._ignoreRefreshUI = false;
            }
        }
    }
}

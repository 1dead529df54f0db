using Android.Content.PM;

namespace ImagePicker.Droid.DependencyServiceImplementation
{
    public class PermissionUtil
    {
        /// <summary>
        /// Android delivers empty result arrays when a permission request is interrupted, so an
        /// empty array counts as not granted.
        /// </summary>
        public static bool VerifyPermissions(Permission[] grantResults)
        {
            // At least one result must be checked.
            if (grantResults.Length < 1)
            {
                return false;
            }
            // Verify that each required permission has been granted, otherwise return false.
            foreach (Permission result in grantResults)
            {
                if (result != Permission.Granted)
                {
                    return false;
                }
            }
            return true;
        }
    }
}

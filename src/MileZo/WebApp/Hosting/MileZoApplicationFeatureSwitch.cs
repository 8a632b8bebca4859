namespace MileZo.WebApp.Hosting
{
    /// <summary>
    /// Container features switched on or off while the application is built.
    /// </summary>
    public class MileZoApplicationFeatureSwitch
    {
        /// <summary>
        /// Lets the container build concrete types that nobody registered. Off by default: API
        /// controllers bind a parameter from services when the container can build its type.
        /// </summary>
        public bool IsEnableNotRegisteredTypeResolve { get; set; }

        /// <summary>
        /// Applies the discovered IAdvancedServcieRegister types to the container builder.
        /// </summary>
        public bool IsEnableAdvancedServiceRegister { get; set; } = true;
    }
}

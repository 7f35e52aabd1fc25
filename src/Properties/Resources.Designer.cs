namespace Brarovo.Card.Hibernate.Properties {
    /// <summary>
    ///   Класс ресурса со строгой типизацией для поиска локализованных строк и пр.
    /// </summary>
    // Этот класс был автоматически создан средством StronglyTypedResourceBuilder
    // с помощью такого средства, как ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл .ResX и снова запустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Возвращает кэшированный экземпляр ResourceManager, использованный этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Brarovo.Card.Hibernate.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Перезаписывает свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string GenericCardUsageQuery {
            get {
                return ResourceManager.GetString("GenericCardUsageQuery", resourceCulture);
            }
        }
        
        internal static string SelectAccessorGroupsByAccountCountersServices {
            get {
                return ResourceManager.GetString("SelectAccessorGroupsByAccountCountersServices", resourceCulture);
            }
        }
        
        internal static string SelectAccessorToActivateQuery {
            get {
                return ResourceManager.GetString("SelectAccessorToActivateQuery", resourceCulture);
            }
        }
        
        internal static string SelectAccessorToDeactivateQuery {
            get {
                return ResourceManager.GetString("SelectAccessorToDeactivateQuery", resourceCulture);
            }
        }
        
        internal static string SelectAccountableCounters {
            get {
                return ResourceManager.GetString("SelectAccountableCounters", resourceCulture);
            }
        }
        
        internal static string SelectAccessorGroupsByAccountableCountersServices {
            get {
                return ResourceManager.GetString("SelectAccessorGroupsByAccountableCountersServices", resourceCulture);
            }
        }
        
        internal static string SelectAccountablesByAccountableCountersServices {
            get {
                return ResourceManager.GetString("SelectAccountablesByAccountableCountersServices", resourceCulture);
            }
        }
        
        internal static string SelectAccountablesByAccountCountersServices {
            get {
                return ResourceManager.GetString("SelectAccountablesByAccountCountersServices", resourceCulture);
            }
        }
        
        internal static string SelectAccountCounters {
            get {
                return ResourceManager.GetString("SelectAccountCounters", resourceCulture);
            }
        }
        
        internal static string SelectAccountTypesByCountersServices {
            get {
                return ResourceManager.GetString("SelectAccountTypesByCountersServices", resourceCulture);
            }
        }
        
        internal static string SelectCardDestinationPartQuery {
            get {
                return ResourceManager.GetString("SelectCardDestinationPartQuery", resourceCulture);
            }
        }
        
        internal static string SelectCardSourcePartQuery {
            get {
                return ResourceManager.GetString("SelectCardSourcePartQuery", resourceCulture);
            }
        }
        
        internal static string SelectCardUsageCounts {
            get {
                return ResourceManager.GetString("SelectCardUsageCounts", resourceCulture);
            }
        }
        
        internal static string SelectCountsPerHour {
            get {
                return ResourceManager.GetString("SelectCountsPerHour", resourceCulture);
            }
        }
        
        internal static string SelectDistinctCamePerHour {
            get {
                return ResourceManager.GetString("SelectDistinctCamePerHour", resourceCulture);
            }
        }
        
        internal static string SelectInitialCounts {
            get {
                return ResourceManager.GetString("SelectInitialCounts", resourceCulture);
            }
        }
        
        internal static string SelectOperations {
            get {
                return ResourceManager.GetString("SelectOperations", resourceCulture);
            }
        }
        
        internal static string SelectOrgAccountableCounters {
            get {
                return ResourceManager.GetString("SelectOrgAccountableCounters", resourceCulture);
            }
        }
        
        internal static string SelectOrgAccountCounters {
            get {
                return ResourceManager.GetString("SelectOrgAccountCounters", resourceCulture);
            }
        }
        
        internal static string SelectServicesByStrategiesAccountTypes {
            get {
                return ResourceManager.GetString("SelectServicesByStrategiesAccountTypes", resourceCulture);
            }
        }
        
        internal static string SelectServicesByStrategiesParticipants {
            get {
                return ResourceManager.GetString("SelectServicesByStrategiesParticipants", resourceCulture);
            }
        }
        
        internal static string SelectSoldCards {
            get {
                return ResourceManager.GetString("SelectSoldCards", resourceCulture);
            }
        }
        
        internal static string SimplifiedCardsQuery {
            get {
                return ResourceManager.GetString("SimplifiedCardsQuery", resourceCulture);
            }
        }
    }
}

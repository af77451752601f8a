namespace CraftStudio.i18n {
    /// <summary>
    ///   Une classe de ressources fortement typée destinée, entre autres, à la consultation des chaînes localisées.
    /// </summary>
    // Cette classe a été générée automatiquement par la classe StronglyTypedResourceBuilder
    // à l'aide d'un outil, tel que ResGen ou Visual Studio.
    // Pour ajouter ou supprimer un membre, modifiez votre fichier .ResX, puis réexécutez ResGen
    // avec l'option /str ou régénérez votre projet VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class BlockShapeFaces {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal BlockShapeFaces() {
        }
        
        /// <summary>
        ///   Retourne l'instance ResourceManager mise en cache utilisée par cette classe.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("CraftStudio.i18n.BlockShapeFaces", typeof(BlockShapeFaces).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Remplace la propriété CurrentUICulture du thread actuel pour toutes
        ///   les recherches de ressources à l'aide de cette classe de ressource fortement typée.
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
        
        internal static string Cube0 {
            get {
                return ResourceManager.GetString("Cube0", resourceCulture);
            }
        }
        
        internal static string Cube1 {
            get {
                return ResourceManager.GetString("Cube1", resourceCulture);
            }
        }
        
        internal static string Cube2 {
            get {
                return ResourceManager.GetString("Cube2", resourceCulture);
            }
        }
        
        internal static string Cube3 {
            get {
                return ResourceManager.GetString("Cube3", resourceCulture);
            }
        }
        
        internal static string Cube4 {
            get {
                return ResourceManager.GetString("Cube4", resourceCulture);
            }
        }
        
        internal static string Cube5 {
            get {
                return ResourceManager.GetString("Cube5", resourceCulture);
            }
        }
        
        internal static string HorizontalSlab0 {
            get {
                return ResourceManager.GetString("HorizontalSlab0", resourceCulture);
            }
        }
        
        internal static string HorizontalSlab1 {
            get {
                return ResourceManager.GetString("HorizontalSlab1", resourceCulture);
            }
        }
        
        internal static string HorizontalSlab2 {
            get {
                return ResourceManager.GetString("HorizontalSlab2", resourceCulture);
            }
        }
        
        internal static string HorizontalSlab3 {
            get {
                return ResourceManager.GetString("HorizontalSlab3", resourceCulture);
            }
        }
        
        internal static string HorizontalSlab4 {
            get {
                return ResourceManager.GetString("HorizontalSlab4", resourceCulture);
            }
        }
        
        internal static string HorizontalSlab5 {
            get {
                return ResourceManager.GetString("HorizontalSlab5", resourceCulture);
            }
        }
        
        internal static string InvertedSlope0 {
            get {
                return ResourceManager.GetString("InvertedSlope0", resourceCulture);
            }
        }
        
        internal static string InvertedSlope1 {
            get {
                return ResourceManager.GetString("InvertedSlope1", resourceCulture);
            }
        }
        
        internal static string InvertedSlope2 {
            get {
                return ResourceManager.GetString("InvertedSlope2", resourceCulture);
            }
        }
        
        internal static string InvertedSlope3 {
            get {
                return ResourceManager.GetString("InvertedSlope3", resourceCulture);
            }
        }
        
        internal static string InvertedSlope4 {
            get {
                return ResourceManager.GetString("InvertedSlope4", resourceCulture);
            }
        }
        
        internal static string InvertedStairs0 {
            get {
                return ResourceManager.GetString("InvertedStairs0", resourceCulture);
            }
        }
        
        internal static string InvertedStairs1 {
            get {
                return ResourceManager.GetString("InvertedStairs1", resourceCulture);
            }
        }
        
        internal static string InvertedStairs2 {
            get {
                return ResourceManager.GetString("InvertedStairs2", resourceCulture);
            }
        }
        
        internal static string InvertedStairs3 {
            get {
                return ResourceManager.GetString("InvertedStairs3", resourceCulture);
            }
        }
        
        internal static string InvertedStairs4 {
            get {
                return ResourceManager.GetString("InvertedStairs4", resourceCulture);
            }
        }
        
        internal static string InvertedStairs5 {
            get {
                return ResourceManager.GetString("InvertedStairs5", resourceCulture);
            }
        }
        
        internal static string InvertedStairs6 {
            get {
                return ResourceManager.GetString("InvertedStairs6", resourceCulture);
            }
        }
        
        internal static string InvertedStairs7 {
            get {
                return ResourceManager.GetString("InvertedStairs7", resourceCulture);
            }
        }
        
        internal static string InvertedStairs8 {
            get {
                return ResourceManager.GetString("InvertedStairs8", resourceCulture);
            }
        }
        
        internal static string InvertedStairs9 {
            get {
                return ResourceManager.GetString("InvertedStairs9", resourceCulture);
            }
        }
        
        internal static string Pane0 {
            get {
                return ResourceManager.GetString("Pane0", resourceCulture);
            }
        }
        
        internal static string Pane1 {
            get {
                return ResourceManager.GetString("Pane1", resourceCulture);
            }
        }
        
        internal static string Pane2 {
            get {
                return ResourceManager.GetString("Pane2", resourceCulture);
            }
        }
        
        internal static string Pane3 {
            get {
                return ResourceManager.GetString("Pane3", resourceCulture);
            }
        }
        
        internal static string Pane4 {
            get {
                return ResourceManager.GetString("Pane4", resourceCulture);
            }
        }
        
        internal static string Pane5 {
            get {
                return ResourceManager.GetString("Pane5", resourceCulture);
            }
        }
        
        internal static string PaneCorner0 {
            get {
                return ResourceManager.GetString("PaneCorner0", resourceCulture);
            }
        }
        
        internal static string PaneCorner1 {
            get {
                return ResourceManager.GetString("PaneCorner1", resourceCulture);
            }
        }
        
        internal static string PaneCorner2 {
            get {
                return ResourceManager.GetString("PaneCorner2", resourceCulture);
            }
        }
        
        internal static string PaneCorner3 {
            get {
                return ResourceManager.GetString("PaneCorner3", resourceCulture);
            }
        }
        
        internal static string PaneCorner4 {
            get {
                return ResourceManager.GetString("PaneCorner4", resourceCulture);
            }
        }
        
        internal static string PaneCorner5 {
            get {
                return ResourceManager.GetString("PaneCorner5", resourceCulture);
            }
        }
        
        internal static string PaneCorner6 {
            get {
                return ResourceManager.GetString("PaneCorner6", resourceCulture);
            }
        }
        
        internal static string PaneCorner7 {
            get {
                return ResourceManager.GetString("PaneCorner7", resourceCulture);
            }
        }
        
        internal static string PaneCorner8 {
            get {
                return ResourceManager.GetString("PaneCorner8", resourceCulture);
            }
        }
        
        internal static string PaneCorner9 {
            get {
                return ResourceManager.GetString("PaneCorner9", resourceCulture);
            }
        }
        
        internal static string Post0 {
            get {
                return ResourceManager.GetString("Post0", resourceCulture);
            }
        }
        
        internal static string Post1 {
            get {
                return ResourceManager.GetString("Post1", resourceCulture);
            }
        }
        
        internal static string Post2 {
            get {
                return ResourceManager.GetString("Post2", resourceCulture);
            }
        }
        
        internal static string Post3 {
            get {
                return ResourceManager.GetString("Post3", resourceCulture);
            }
        }
        
        internal static string Post4 {
            get {
                return ResourceManager.GetString("Post4", resourceCulture);
            }
        }
        
        internal static string Post5 {
            get {
                return ResourceManager.GetString("Post5", resourceCulture);
            }
        }
        
        internal static string Slope0 {
            get {
                return ResourceManager.GetString("Slope0", resourceCulture);
            }
        }
        
        internal static string Slope1 {
            get {
                return ResourceManager.GetString("Slope1", resourceCulture);
            }
        }
        
        internal static string Slope2 {
            get {
                return ResourceManager.GetString("Slope2", resourceCulture);
            }
        }
        
        internal static string Slope3 {
            get {
                return ResourceManager.GetString("Slope3", resourceCulture);
            }
        }
        
        internal static string Slope4 {
            get {
                return ResourceManager.GetString("Slope4", resourceCulture);
            }
        }
        
        internal static string SlopeCorner0 {
            get {
                return ResourceManager.GetString("SlopeCorner0", resourceCulture);
            }
        }
        
        internal static string SlopeCorner1 {
            get {
                return ResourceManager.GetString("SlopeCorner1", resourceCulture);
            }
        }
        
        internal static string SlopeCorner2 {
            get {
                return ResourceManager.GetString("SlopeCorner2", resourceCulture);
            }
        }
        
        internal static string SlopeCorner3 {
            get {
                return ResourceManager.GetString("SlopeCorner3", resourceCulture);
            }
        }
        
        internal static string SlopeCorner4 {
            get {
                return ResourceManager.GetString("SlopeCorner4", resourceCulture);
            }
        }
        
        internal static string Stairs0 {
            get {
                return ResourceManager.GetString("Stairs0", resourceCulture);
            }
        }
        
        internal static string Stairs1 {
            get {
                return ResourceManager.GetString("Stairs1", resourceCulture);
            }
        }
        
        internal static string Stairs2 {
            get {
                return ResourceManager.GetString("Stairs2", resourceCulture);
            }
        }
        
        internal static string Stairs3 {
            get {
                return ResourceManager.GetString("Stairs3", resourceCulture);
            }
        }
        
        internal static string Stairs4 {
            get {
                return ResourceManager.GetString("Stairs4", resourceCulture);
            }
        }
        
        internal static string Stairs5 {
            get {
                return ResourceManager.GetString("Stairs5", resourceCulture);
            }
        }
        
        internal static string Stairs6 {
            get {
                return ResourceManager.GetString("Stairs6", resourceCulture);
            }
        }
        
        internal static string Stairs7 {
            get {
                return ResourceManager.GetString("Stairs7", resourceCulture);
            }
        }
        
        internal static string Stairs8 {
            get {
                return ResourceManager.GetString("Stairs8", resourceCulture);
            }
        }
        
        internal static string Stairs9 {
            get {
                return ResourceManager.GetString("Stairs9", resourceCulture);
            }
        }
        
        internal static string StairsCorner0 {
            get {
                return ResourceManager.GetString("StairsCorner0", resourceCulture);
            }
        }
        
        internal static string StairsCorner1 {
            get {
                return ResourceManager.GetString("StairsCorner1", resourceCulture);
            }
        }
        
        internal static string StairsCorner10 {
            get {
                return ResourceManager.GetString("StairsCorner10", resourceCulture);
            }
        }
        
        internal static string StairsCorner11 {
            get {
                return ResourceManager.GetString("StairsCorner11", resourceCulture);
            }
        }
        
        internal static string StairsCorner2 {
            get {
                return ResourceManager.GetString("StairsCorner2", resourceCulture);
            }
        }
        
        internal static string StairsCorner3 {
            get {
                return ResourceManager.GetString("StairsCorner3", resourceCulture);
            }
        }
        
        internal static string StairsCorner4 {
            get {
                return ResourceManager.GetString("StairsCorner4", resourceCulture);
            }
        }
        
        internal static string StairsCorner5 {
            get {
                return ResourceManager.GetString("StairsCorner5", resourceCulture);
            }
        }
        
        internal static string StairsCorner6 {
            get {
                return ResourceManager.GetString("StairsCorner6", resourceCulture);
            }
        }
        
        internal static string StairsCorner7 {
            get {
                return ResourceManager.GetString("StairsCorner7", resourceCulture);
            }
        }
        
        internal static string StairsCorner8 {
            get {
                return ResourceManager.GetString("StairsCorner8", resourceCulture);
            }
        }
        
        internal static string StairsCorner9 {
            get {
                return ResourceManager.GetString("StairsCorner9", resourceCulture);
            }
        }
        
        internal static string VerticalSlab0 {
            get {
                return ResourceManager.GetString("VerticalSlab0", resourceCulture);
            }
        }
        
        internal static string VerticalSlab1 {
            get {
                return ResourceManager.GetString("VerticalSlab1", resourceCulture);
            }
        }
        
        internal static string VerticalSlab2 {
            get {
                return ResourceManager.GetString("VerticalSlab2", resourceCulture);
            }
        }
        
        internal static string VerticalSlab3 {
            get {
                return ResourceManager.GetString("VerticalSlab3", resourceCulture);
            }
        }
        
        internal static string VerticalSlab4 {
            get {
                return ResourceManager.GetString("VerticalSlab4", resourceCulture);
            }
        }
        
        internal static string VerticalSlab5 {
            get {
                return ResourceManager.GetString("VerticalSlab5", resourceCulture);
            }
        }
    }
}

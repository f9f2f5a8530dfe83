using System.Windows;

namespace NordaVo
{
    // Démarrage : ouvre MainWindow ; l'application se ferme avec la dernière fenêtre
    // (les fenêtres d'onglets détachés comprises).
    public partial class App : Application
    {
    }
}

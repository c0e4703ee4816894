namespace BRIRONIX.RFParser.Service {
    using System.ComponentModel;
    using System.Configuration.Install;
    using System.ServiceProcess;
    
    
    [RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer {
        
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;
        
        private System.ComponentModel.IContainer components = null;

        public ProjectInstaller() {
            this.InitializeComponent();
        }
        
        protected override void Dispose(bool disposing) {
            if ((disposing && (components != null))) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.Description = "This service listens for documents with RightFax Embedded Codes";
            this.serviceInstaller1.DisplayName = "WelsaRix RF Parser Service";
            this.serviceInstaller1.ServiceName = "BRIRONIX.RFParser.Service";
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});
        }
    }
}

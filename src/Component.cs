/*
 * Holds the COM+ settings for one component and applies them to a catalog object passed in by the
 * caller. Settings come from the four-argument constructor or the properties. Configure then
 * writes transaction, synchronization and just-in-time activation values onto the catalog object,
 * adds a construction string only when one is set, and reports the result through StatusChanged.
 */
using System;
using COMAdmin;

namespace RegComPlus
{
    internal class Component
    {
        #region Member Varialbes
            private string m_sName							= null;
            /// <summary>
            /// Defaults to no transaction and no synchronization until a caller sets them.
            /// </summary>
            private COMAdminTransactionOptions m_eTransactions		= COMAdminTransactionOptions.COMAdminTransactionNone;
            private COMAdminSynchronizationOptions m_eSynchronization	= COMAdminSynchronizationOptions.COMAdminSynchronizationNone;
            /// <summary>
            /// Just-in-time activation is on by default, so a component made with the parameterless
            /// constructor is written with JustInTimeActivation 1.
            /// </summary>
            private bool m_bJIT										= true;
            private string m_sConstructorString                     = null;
            private string [] m_arQueuedInterfaces                  = null;
        #endregion

        #region Event Variables
            /// <summary>
            /// Raised at the end of Configure with a message built from the catalog object's name,
            /// not from this class's Name.
            /// </summary>
            public event RegComPlus.InstallEventHandler StatusChanged;
        #endregion

        #region Constructors/Destructors
            public Component()
            {
            }

            /// <summary>
            /// Goes through the properties for the first three values but stores the construction
            /// string directly; Name and QueuedInterfaces stay null.
            /// </summary>
            public Component(COMAdminTransactionOptions Transactions, COMAdminSynchronizationOptions Synchronization, bool JIT, string ConstructorString) : this()
            {
                this.Transactions = Transactions;
                this.Synchronization = Synchronization;
                this.JIT = JIT;
                this.m_sConstructorString = ConstructorString;
            }

            ~Component()
            {
            }
        #endregion

        #region Public Methods
            /// <summary>
            /// Configure hands the reference on to ConfigureQueuedInterfaces but never replaces it.
            /// A null object throws before any value is written.
            /// </summary>
            public void Configure(ref ICatalogObject Component)
            {
                if(null == Component)
                    throw new ArgumentNullException();

                // Configure common properties.
                Component.set_Value("Transaction", (int)this.Transactions);
                Component.set_Value("Synchronization", (int)this.Synchronization);
                // The catalog values are set as integers, so the bool becomes 1 or 0, as the enums
                // above are cast to int.
                Component.set_Value("JustInTimeActivation", this.JIT ? 1 : 0);

                // Configure optionals
                if(null != this.ConstructorString && this.ConstructorString.Length > 0)
                {
                    // Both values are written only for a non-null, non-empty string; an empty
                    // string leaves ConstructionEnabled as the catalog already has it.
                    Component.set_Value("ConstructionEnabled", 1);
                    Component.set_Value("ConstructorString", this.ConstructorString);
                }
                ConfigureQueuedInterfaces(ref Component);
                this.StatusChanged(this, "Component " + Component.Name + " configured.");
            }
        #endregion

        #region Private Methods
            private void ConfigureQueuedInterfaces(ref ICatalogObject Component)
            {
            }
        #endregion

        #region Member Accessors
        public string Name
        {
            get {return this.m_sName;}
            set {this.m_sName = value;}
        }

        public COMAdminTransactionOptions Transactions
        {
            get {return this.m_eTransactions;}
            set {this.m_eTransactions = value;}
        }

        public COMAdminSynchronizationOptions Synchronization
        {
            get {return this.m_eSynchronization;}
            set {this.m_eSynchronization = value;}
        }

        public bool JIT
        {
            get {return this.m_bJIT;}
            set {this.m_bJIT = value;}
        }

        public string ConstructorString
        {
            get {return this.m_sConstructorString;}
            set {this.m_sConstructorString = value;}
        }

        public string [] QueuedInterfaces
        {
            get {return this.m_arQueuedInterfaces;}
            set {this.m_arQueuedInterfaces = value;}
        }
        #endregion
    }
}

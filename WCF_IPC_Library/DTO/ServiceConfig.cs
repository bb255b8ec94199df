/*
 * Holds a group of settings: a server URL, database instance and database names, a
 * Windows-authentication flag, user and password strings, and a Guid identifier. Every setter
 * compares the incoming value with its backing field, and only on a difference does it store the
 * value and call OnPropertyChanged with the property's own name. That method raises
 * PropertyChanged to whoever has subscribed, so observers learn of real changes only, never of
 * re-assignments of an equal value.
 */
using System;
using System.ComponentModel;

namespace WCF_IPC_Library.DTO
{
    public class ServiceConfig : INotifyPropertyChanged
    {
        #region Declarations


        private Guid _identificadorVersaoConfig;

        private string _urlServidorRetaguarda;

        private string _instanciaDataBaseNome;

        private string _instanciaDataBaseNomeBancoDados;

        private bool _instanciaDataBaseAutenticacaoWindows;

        private string _instanciaDataBaseUsuario;

        private string _instanciaDatabaseSenha;

        #endregion

        #region Constructors

        /// <summary>
        /// The parameterless constructor sets nothing, so until assigned the string settings are
        /// null, the flag is false and the identifier is the default Guid.
        /// </summary>
        public ServiceConfig()
        {
        }

        #endregion

        #region Properties


        public string UrlServidorRetaguarda
        {
            get
            {
                return _urlServidorRetaguarda;
            }
            set
            {
                // For strings, != compares contents, not references, so re-assigning an equal
                // string, or null over null, raises no event.
                if (value != _urlServidorRetaguarda)
                {
                    _urlServidorRetaguarda = value;
                    // The event fires after the field is written, so a handler that reads the
                    // property sees the new value. The literal must match the property name
                    // exactly, since listeners match on that string; renaming the property without
                    // it leaves them unnotified.
                    OnPropertyChanged(new PropertyChangedEventArgs("UrlServidorRetaguarda"));
                }
            }
        }

        public string InstanciaDataBaseNome
        {
            get
            {
                return _instanciaDataBaseNome;
            }
            set
            {
                if (value != _instanciaDataBaseNome)
                {
                    _instanciaDataBaseNome = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("InstanciaDataBaseNome"));
                }
            }
        }

        public string InstanciaDataBaseNomeBancoDados
        {
            get
            {
                return _instanciaDataBaseNomeBancoDados;
            }
            set
            {
                if (value != _instanciaDataBaseNomeBancoDados)
                {
                    _instanciaDataBaseNomeBancoDados = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("InstanciaDataBaseNomeBancoDados"));
                }
            }
        }

        public bool InstanciaDataBaseAutenticacaoWindows
        {
            get
            {
                return _instanciaDataBaseAutenticacaoWindows;
            }
            set
            {
                // Toggling true to false or back raises the event; setting the current value again
                // does nothing.
                if (value != _instanciaDataBaseAutenticacaoWindows)
                {
                    _instanciaDataBaseAutenticacaoWindows = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("InstanciaDataBaseAutenticacaoWindows"));
                }
            }
        }

        public string InstanciaDataBaseUsuario
        {
            get
            {
                return _instanciaDataBaseUsuario;
            }
            set
            {
                if (value != _instanciaDataBaseUsuario)
                {
                    _instanciaDataBaseUsuario = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("InstanciaDataBaseUsuario"));
                }
            }
        }

        public string InstanciaDatabaseSenha
        {
            get
            {
                return _instanciaDatabaseSenha;
            }
            set
            {
                if (value != _instanciaDatabaseSenha)
                {
                    _instanciaDatabaseSenha = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("InstanciaDatabaseSenha"));
                }
            }
        }

        public Guid IdentificadorVersaoConfig
        {
            get
            {
                return _identificadorVersaoConfig;
            }
            set
            {
                // Guid != compares the 128-bit value, so a different instance holding the same
                // value counts as unchanged.
                if (value != _identificadorVersaoConfig)
                {
                    _identificadorVersaoConfig = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("IdentificadorVersaoConfig"));
                }
            }
        }


        #endregion


        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The method is public, so outside code can also raise the event with any name. When
        /// nothing has subscribed, PropertyChanged is null and the call does nothing.
        /// </summary>
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace Telreria.TechClient {
    public class AccountInfoColumn<T> {
        public DataGridColumn column;
        public string name;
        public Func<T, T, int> comparator;

        /// <summary>
        /// Orders by the values' own comparison; null sorts first.
        /// </summary>
        public static int DefaultCompare<U>(U a, U b) {
            return Comparer<U>.Default.Compare(a, b);
        }
    }
}

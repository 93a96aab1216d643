// Peças que faltam, de pé só para o todo compilar: cada corpo lança NotImplementedException com o
// número da issue que escreve a peça de verdade (e tira daqui o que escreveu).
using System;
using System.Collections.Generic;

namespace PribeTia;


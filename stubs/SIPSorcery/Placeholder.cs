namespace SIPSorcery { }

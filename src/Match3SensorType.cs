public enum Match3SensorType { NaiveCNN, Advanced }
